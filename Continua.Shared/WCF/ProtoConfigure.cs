namespace Continua.Shared.WCF.Client
{
    public static class ProtoConfigure
    {
        /// <summary>
        /// Sets up the serialisation of the service channel for a module whose own field numbers start at
        /// fieldNumberOffset. The channel here serialises with the DataContractSerializer, which needs no
        /// such set-up, so there is nothing to register.
        /// </summary>
        public static void ConfigureProtoBuf(int fieldNumberOffset)
        {
        }
    }
}
