using EarnTime.Windows.App.Models;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// Обогащённый пакет сигналов о текущей вкладке — глубже, чем заголовок:
/// путь URL, содержимое чата/школы, мета-описание, OG-тег, структурированные
/// данные (schema.org), заголовки страницы, а на YouTube — роликов жанр,
/// канал и теги. Чем больше сигналов, тем надёжнее классификация.
/// </summary>
public sealed class PageSignals
{
    /// <summary>
    /// Every text signal defaults to an empty string, never null, so an absent signal needs no null
    /// check.
    /// </summary>
    public string PathHint { get; init; } = "";          // путь URL: /chat/, /lesson/algebra/...
    public string ChatId { get; init; } = "";            // uuid чата, если это чат
    public string ChatTitle { get; init; } = "";         // название чата из URL
    public bool ChatHasCode { get; init; }               // в чате есть блок кода
    public string ChatRecentText { get; init; } = "";    // последние сообщения чата
    public string MetaDescription { get; init; } = "";
    public string MetaKeywords { get; init; } = "";
    public string OgType { get; init; } = "";
    public string Heading { get; init; } = "";           // первый <h1>
    /// <summary>
    /// Defaults to an empty array, so it can be enumerated without a null check.
    /// </summary>
    public string[] SchemaTypes { get; init; } = [];     // @type из JSON-LD
    public string YtGenre { get; init; } = "";           // жанр ролика
    public string YtChannel { get; init; } = "";         // канал/автор
    public string YtTagsText { get; init; } = "";        // объединённые meta keywords + og:video:tag
    /// <summary>
    /// -1 means the length is unknown, so 0 is a real value. Check for &gt;= 0 before using it in
    /// any rule.
    /// </summary>
    public int YtLengthSeconds { get; init; } = -1;      // длительность ролика; -1 если неизвестна
    public bool YtHasGameCard { get; init; }             // у ролика есть игровая карточка
}
