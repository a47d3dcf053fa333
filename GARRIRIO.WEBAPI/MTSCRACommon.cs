/*
 * Shared helpers for the web API: debug logging, byte-to-hex conversion, and the fault exception
 * the reader helper throws with a fault code.
 */
namespace GARRIRIO.WEBAPI
{
    using NSFenveTix;
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    public class MTSCRACommon
    {
        public void debugMessage(string lpMessage)
        {
            // Debug.WriteLine is compiled only where DEBUG is defined, so release builds of this
            // assembly log nothing.
            System.Diagnostics.Debug.WriteLine(lpMessage);
        }

        public string byteToHex(byte[] data)
        {
            return new Utility().MakeHex(data);
        }

        public class MTSCRAFaultException : Exception
        {
            public MTSCRAFaultException(string message, FaultCode code) : base(message)
            {
                Code = code;
                // Set at construction in UTC, using the round-trip "o" format.
                TransactionUTCTimestamp = DateTime.UtcNow.ToString("o");
            }

            public FaultCode Code { get; }

            public KeyValuePair<string, string>[] AdditionalData { get; set; }

            public string TransactionUTCTimestamp { get; set; }
        }
    }
}
