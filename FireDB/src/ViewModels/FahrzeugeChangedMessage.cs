namespace FireDB.ViewModels
{
    /// <summary>
    /// Signals a change only; the type itself carries no data.
    /// </summary>
    public sealed class FahrzeugeChangedMessage
    {
        public FahrzeugeChangedMessage() { } // keine Props nötig
    }
}
