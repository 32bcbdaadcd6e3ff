namespace ObvaFen.Views
{
    public partial class PhoneBookPage
    {
    }
}
