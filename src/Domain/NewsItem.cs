namespace TelneBex.Domain;

/// <summary>
/// One entry of news/GetNews as the server sends it; Date is the server's date string.
/// </summary>
public sealed class NewsItem
{
    public int Id { get; set; }

    public string Date { get; set; } = "";

    public string Header { get; set; } = "";

    public string Content { get; set; } = "";
}
