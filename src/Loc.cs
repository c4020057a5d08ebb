/*
 * Maps each Key to strings for the game's LocalizedText languages and returns the one for the
 * language the game is using. Table is built once by the static initializer and only read
 * afterwards, by Get. Get tries, in order, the key's row, the current language, English and
 * finally the enum member's name, so it never returns null. Callers only pass a Key and need no
 * setup or call order.
 */
using System.Collections.Generic;

namespace SomeTweaks.Features;

/// <summary>
/// Small localization layer for strings SomeTweaks shows itself (item names,
/// context-menu actions), so they follow the game's language instead of being
/// hard-coded in one language. Falls back to English, then to the key.
/// </summary>
internal static class Loc
{
    /// <summary>
    /// Each member needs a row in Table; a member without one makes Get return its own name, for
    /// example "PlayDeadCanceled", in every language.
    /// </summary>
    public enum Key
    {
        TrashBinName,
        TrashBinInteract,
        BalloonName,
        BalloonInteract,
        CleaningMode,
        NormalMode,
        PlayDeadCanceled,
    }

    /// <summary>
    /// The outer key picks the string and the inner key the LocalizedText language. Every row here
    /// lists the same fifteen languages, English included. A language left out of a row is not an
    /// error: Get then uses that row's English entry.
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
            [LocalizedText.Language.SpanishLA] = "Bote de basura",
            [LocalizedText.Language.Portuguese] = "Lixeira",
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
            [LocalizedText.Language.SpanishLA] = "Quemar el contenido",
            [LocalizedText.Language.Portuguese] = "Queimar o conteúdo",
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
            [LocalizedText.Language.SpanishLA] = "Globo",
            [LocalizedText.Language.Portuguese] = "Balão",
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
            [LocalizedText.Language.SpanishLA] = "Reventar",
            [LocalizedText.Language.Portuguese] = "Estourar",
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
            [LocalizedText.Language.SpanishLA] = "Modo limpieza",
            [LocalizedText.Language.Portuguese] = "Modo limpeza",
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
            [LocalizedText.Language.SpanishLA] = "Modo normal",
            [LocalizedText.Language.Portuguese] = "Modo normal",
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
            [LocalizedText.Language.SpanishLA] = "Hacerse el muerto cancelado",
            [LocalizedText.Language.Portuguese] = "Fingir de morto cancelado",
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
    /// Reads CURRENT_LANGUAGE on every call instead of caching it, so a language change in the game
    /// shows up the next time a string is asked for. Example: with the game in Korean,
    /// Get(Key.BalloonName) returns the Korean entry; with a language missing from that row, it
    /// returns "Balloon".
    /// </summary>
    public static string Get(Key key)
    {
        // Only fails for a Key value that has no row, such as a member added to the enum but not
        // to Table, or an integer cast to Key. The member name is then the visible text.
        if (!Table.TryGetValue(key, out Dictionary<LocalizedText.Language, string> perLanguage))
        {
            return key.ToString();
        }

        // An entry that exists but is null or empty counts as missing, so a blank translation
        // falls through to English instead of showing nothing.
        if (perLanguage.TryGetValue(LocalizedText.CURRENT_LANGUAGE, out string text) && !string.IsNullOrEmpty(text))
        {
            return text;
        }

        // English is the last real text. Unlike the current-language check above, this returns an
        // empty English entry as it is.
        if (perLanguage.TryGetValue(LocalizedText.Language.English, out string english))
        {
            return english;
        }

        // Reached only when the row has neither a usable current-language entry nor an English
        // entry. The member name keeps the label non-empty and tells which key it came from.
        return key.ToString();
    }
}
