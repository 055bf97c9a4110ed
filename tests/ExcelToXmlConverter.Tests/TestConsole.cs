namespace ExcelToXmlConverter.Tests
{
    static class TestConsole
    {
        /// <summary>Runs the action and returns what it printed to the console.</summary>
        public static string Capture(Action action)
        {
            var previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(previous); }
            return writer.ToString();
        }
    }
}
