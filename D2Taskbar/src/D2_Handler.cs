namespace D2_Handler
{
    /// <summary>
    /// The type of SubscriptionItem.D2Mode; the service sends no mode.
    /// </summary>
    public enum Mode
    {
    }
}
