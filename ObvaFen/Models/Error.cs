namespace ObvaFen.Models
{
    /// <summary>
    /// An error met by a page (RatesPage keeps its current one); nothing sets or reads one yet.
    /// </summary>
    public class Error
    {
    }
}
