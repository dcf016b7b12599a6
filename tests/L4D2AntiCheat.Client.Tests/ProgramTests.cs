/*
 * Runs the client's entry point by reflection with no arguments and with one blank argument, and
 * checks that it returns 2 and writes usage text to a captured console.
 */
using L4D2AntiCheat.Client.Localization;

namespace L4D2AntiCheat.Client.Tests;

public sealed class ProgramTests
{
    [Theory]
    [InlineData]
    [InlineData(" ")]
    public void Main_WithoutAServerAddressPrintsTheUsageAndExits2(params string[] args)
    {
        var entryPoint = typeof(Translator).Assembly.EntryPoint!;
        var output = new StringWriter();
        var console = Console.Out;
        // Console.Out is swapped here and restored in finally, so later tests write to the real
        // console even when the assert fails.
        Console.SetOut(output);
        try
        {
            Assert.Equal(2, entryPoint.Invoke(null, [args]));
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Contains("L4D2AntiCheat.Client <", output.ToString());
    }
}
