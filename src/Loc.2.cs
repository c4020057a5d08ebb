/*
 * Maps each Key to per-language strings and returns the one for the game's current language. Get
 * looks up the key's inner dictionary and tries the current language first, then English, then the
 * enum member's name. Table is built once when the class is first used and is only read
 * afterwards.
 */
using System.Collections.Generic;

namespace SomeTweaks.Features
{
    // Tiny in-code translation table (all languages BoL ships strings for). Unknown
    // language / missing translation falls back to English, so gameplay never breaks.
    internal static class Loc
    {
        public enum Key
        {
            /// <summary>
            /// Members are used in this file only as keys into Table, so their order and numeric
            /// values do not matter here. A member with no Table entry makes Get return its own
            /// name.
            /// </summary>
            TrashBinName, TrashBinInteract,
            BalloonName, BalloonInteract,
            CleaningMode, NormalMode,
            PlayDeadCanceled,
        }

        /// <summary>
        /// The outer dictionary is keyed by Key and each inner one by LocalizedText.Language. All
        /// seven keys list the same fifteen languages. These collection initializers use the
        /// indexer setter, so a language written twice in one block silently keeps the last string
        /// instead of throwing. A language missing from a block is resolved by Get's English
        /// fallback.
        /// </summary>
        private static readonly Dictionary<Key, Dictionary<LocalizedText.Language, string>> Table = new()
        {
            [Key.TrashBinName] = new()
            {
                [LocalizedText.Language.English] = "Trash Bin",
                [LocalizedText.Language.French] = "Poubelle",
                [LocalizedText.Language.Italian] = "Cestino",
                [LocalizedText.Language.German] = "Mülleimer",
                [LocalizedText.Language.Spanish] = "Papelera",
                [LocalizedText.Language.Spanish_LatinAmerica] = "Bote de basura",
                [LocalizedText.Language.Portuguese_Brazil] = "Lixeira",
                [LocalizedText.Language.Russian] = "Мусорка",
                [LocalizedText.Language.Ukrainian] = "Смітник",
                [LocalizedText.Language.ChineseSimplified] = "垃圾桶",
                [LocalizedText.Language.ChineseTraditional] = "垃圾桶",
                [LocalizedText.Language.Japanese] = "ゴミ箱",
                [LocalizedText.Language.Korean] = "쓰레기통",
                [LocalizedText.Language.Polish] = "Kosz na śmieci",
                [LocalizedText.Language.Turkish] = "Çöp Kutusu",
            },
            [Key.TrashBinInteract] = new()
            {
                [LocalizedText.Language.English] = "Burn contents",
                [LocalizedText.Language.French] = "Brûler le contenu",
                [LocalizedText.Language.Italian] = "Brucia il contenuto",
                [LocalizedText.Language.German] = "Inhalt verbrennen",
                [LocalizedText.Language.Spanish] = "Quemar el contenido",
                [LocalizedText.Language.Spanish_LatinAmerica] = "Quemar el contenido",
                [LocalizedText.Language.Portuguese_Brazil] = "Queimar o conteúdo",
                [LocalizedText.Language.Russian] = "Сжечь содержимое",
                [LocalizedText.Language.Ukrainian] = "Спалити вміст",
                [LocalizedText.Language.ChineseSimplified] = "焚烧里面的东西",
                [LocalizedText.Language.ChineseTraditional] = "焚燒裡面的東西",
                [LocalizedText.Language.Japanese] = "中身を燃やす",
                [LocalizedText.Language.Korean] = "내용물 태우기",
                [LocalizedText.Language.Polish] = "Spal zawartość",
                [LocalizedText.Language.Turkish] = "İçindekileri yak",
            },
            [Key.BalloonName] = new()
            {
                [LocalizedText.Language.English] = "Balloon",
                [LocalizedText.Language.French] = "Ballon",
                [LocalizedText.Language.Italian] = "Palloncino",
                [LocalizedText.Language.German] = "Ballon",
                [LocalizedText.Language.Spanish] = "Globo",
                [LocalizedText.Language.Spanish_LatinAmerica] = "Globo",
                [LocalizedText.Language.Portuguese_Brazil] = "Balão",
                [LocalizedText.Language.Russian] = "Шарик",
                [LocalizedText.Language.Ukrainian] = "Кулька",
                [LocalizedText.Language.ChineseSimplified] = "气球",
                [LocalizedText.Language.ChineseTraditional] = "氣球",
                [LocalizedText.Language.Japanese] = "風船",
                [LocalizedText.Language.Korean] = "풍선",
                [LocalizedText.Language.Polish] = "Balon",
                [LocalizedText.Language.Turkish] = "Balon",
            },
            [Key.BalloonInteract] = new()
            {
                [LocalizedText.Language.English] = "Pop",
                [LocalizedText.Language.French] = "Éclater",
                [LocalizedText.Language.Italian] = "Scoppia",
                [LocalizedText.Language.German] = "Platzen lassen",
                [LocalizedText.Language.Spanish] = "Reventar",
                [LocalizedText.Language.Spanish_LatinAmerica] = "Reventar",
                [LocalizedText.Language.Portuguese_Brazil] = "Estourar",
                [LocalizedText.Language.Russian] = "Лопнуть",
                [LocalizedText.Language.Ukrainian] = "Лопнути",
                [LocalizedText.Language.ChineseSimplified] = "戳破",
                [LocalizedText.Language.ChineseTraditional] = "戳破",
                [LocalizedText.Language.Japanese] = "割る",
                [LocalizedText.Language.Korean] = "터뜨리기",
                [LocalizedText.Language.Polish] = "Przebij",
                [LocalizedText.Language.Turkish] = "Patlat",
            },
            [Key.CleaningMode] = new()
            {
                [LocalizedText.Language.English] = "Vacuuka",
                [LocalizedText.Language.French] = "Mode nettoyage",
                [LocalizedText.Language.Italian] = "Modalità pulizia",
                [LocalizedText.Language.German] = "Reinigungsmodus",
                [LocalizedText.Language.Spanish] = "Modo limpieza",
                [LocalizedText.Language.Spanish_LatinAmerica] = "Modo limpieza",
                [LocalizedText.Language.Portuguese_Brazil] = "Modo limpeza",
                [LocalizedText.Language.Russian] = "Режим уборки",
                [LocalizedText.Language.Ukrainian] = "Режим прибирання",
                [LocalizedText.Language.ChineseSimplified] = "清扫模式",
                [LocalizedText.Language.ChineseTraditional] = "清掃模式",
                [LocalizedText.Language.Japanese] = "掃除モード",
                [LocalizedText.Language.Korean] = "청소 모드",
                [LocalizedText.Language.Polish] = "Tryb sprzątania",
                [LocalizedText.Language.Turkish] = "Temizlik modu",
            },
            [Key.NormalMode] = new()
            {
                [LocalizedText.Language.English] = "Normal zooka",
                [LocalizedText.Language.French] = "Mode normal",
                [LocalizedText.Language.Italian] = "Modalità normale",
                [LocalizedText.Language.German] = "Normalmodus",
                [LocalizedText.Language.Spanish] = "Modo normal",
                [LocalizedText.Language.Spanish_LatinAmerica] = "Modo normal",
                [LocalizedText.Language.Portuguese_Brazil] = "Modo normal",
                [LocalizedText.Language.Russian] = "Обычный режим",
                [LocalizedText.Language.Ukrainian] = "Звичайний режим",
                [LocalizedText.Language.ChineseSimplified] = "普通模式",
                [LocalizedText.Language.ChineseTraditional] = "普通模式",
                [LocalizedText.Language.Japanese] = "通常モード",
                [LocalizedText.Language.Korean] = "일반 모드",
                [LocalizedText.Language.Polish] = "Tryb normalny",
                [LocalizedText.Language.Turkish] = "Normal mod",
            },
            [Key.PlayDeadCanceled] = new()
            {
                [LocalizedText.Language.English] = "Play Dead canceled",
                [LocalizedText.Language.French] = "Faire le mort annulé",
                [LocalizedText.Language.Italian] = "Fingersi morto annullato",
                [LocalizedText.Language.German] = "Totstellen abgebrochen",
                [LocalizedText.Language.Spanish] = "Hacerse el muerto cancelado",
                [LocalizedText.Language.Spanish_LatinAmerica] = "Hacerse el muerto cancelado",
                [LocalizedText.Language.Portuguese_Brazil] = "Fingir de morto cancelado",
                [LocalizedText.Language.Russian] = "Притвориться мёртвым — отменено",
                [LocalizedText.Language.Ukrainian] = "Прикинутися мертвим — скасовано",
                [LocalizedText.Language.ChineseSimplified] = "已取消装死",
                [LocalizedText.Language.ChineseTraditional] = "已取消裝死",
                [LocalizedText.Language.Japanese] = "死んだふりはキャンセルされました",
                [LocalizedText.Language.Korean] = "죽은 척 취소됨",
                [LocalizedText.Language.Polish] = "Udawanie martwego anulowane",
                [LocalizedText.Language.Turkish] = "Ölü taklidi iptal edildi",
            },
        };

        /// <summary>
        /// The result is never null for a key present in Table whose English entry is non-null.
        /// Strings come straight from Table, with nothing formatted or cached.
        /// </summary>
        public static string Get(Key key)
        {
            // This misses only when Table has no entry for the key, for example a new enum member
            // that was never added to the table.
            if (Table.TryGetValue(key, out var translations))
            {
                // CURRENT_LANGUAGE is read on every call, so a language change shows up on the
                // next call with nothing to refresh. The empty check treats an empty translation
                // as missing, so it falls through to English instead of showing blank text.
                if (translations.TryGetValue(LocalizedText.CURRENT_LANGUAGE, out var text)
                    && !string.IsNullOrEmpty(text))
                {
                    return text;
                }
                // The English entry is returned without the empty-string check used above. If it
                // is empty, an empty string comes back rather than the key name.
                if (translations.TryGetValue(LocalizedText.Language.English, out var fallback))
                {
                    return fallback;
                }
            }
            // ToString on an enum gives the member's name, so Key.BalloonName yields
            // "BalloonName". This is reached when the key is absent from Table, or when both the
            // current language and English are absent from its block.
            return key.ToString();
        }
    }
}
