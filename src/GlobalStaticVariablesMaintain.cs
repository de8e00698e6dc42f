namespace PrinterApp
{
    public static class GlobalStaticVariablesMaintain
    {
        // The Bluetooth printer's serial port is open
        public static bool IsOpen;
    }
}
