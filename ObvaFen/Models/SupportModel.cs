namespace ObvaFen.Models
{
    /// <summary>
    /// Empty body of the help link request.
    /// </summary>
    public class SupportModel
    {
    }
}
