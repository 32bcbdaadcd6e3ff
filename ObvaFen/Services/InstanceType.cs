namespace ObvaFen.Services
{
    /// <summary>
    /// Why ContactsSyncPage is opened: NEW for contacts just read from the phone.
    /// </summary>
    public enum InstanceType
    {
        NEW
    }
}
