namespace FENLAFEN
{
    // How a reader is attached.
    public enum MTConnectionType
    {
        /// <summary>
        /// The order fixes each member's integer value, counting from 0.
        /// </summary>
        USB,
        BLE,
        Serial,
        Net
    }

    // The reader's kind: SPI and UART readers hand over card data in extended responses.
    public enum MTDeviceType
    {
        SCRA,
        SPI,
        UART
    }
}
