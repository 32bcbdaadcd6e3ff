/*
 * A three-valued choice of Prod, Test and Prerelease, numbered 0 to 2 in that order.
 */
namespace ObvaFen.Services.singltones
{
    public enum SystemType
    {
        Prod,
        Test,
        Prerelease
    }
}
