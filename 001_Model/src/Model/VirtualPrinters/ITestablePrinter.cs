namespace Model.VirtualPrinters
{
    /// <summary>
    /// Implemented by virtual ports that can send a test page to their printers.
    /// </summary>
    public interface ITestablePrinter
    {
        /// <summary>
        /// If printer is null, we are testing the virtual port and need to test all printers.
        /// </summary>
        /// <param name="printer">The printer to test, or null.</param>
        void TestPrint(string printer);
    }
}
