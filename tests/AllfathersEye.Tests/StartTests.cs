using System;
using System.IO;
using System.Reflection;
using AllfathersEye.Twitch;
using Xunit;

namespace AllfathersEye.Tests
{
    // The start (example/) as the README runs it, its typed lines read from a text.
    public class StartTests
    {
        [Fact]
        public void Hurt_and_goto_without_a_number_say_how_and_the_run_goes_on()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ae-start-" + Guid.NewGuid().ToString("N"));
            TextReader typed = System.Console.In;
            TextWriter shown = System.Console.Out;
            var printed = new StringWriter();
            // "hurt" and "goto a b" carry no usable number and must print their usage; the run
            // goes on to "hurt 10", which gives 25 - 10 = 15.
            System.Console.SetIn(new StringReader("hurt\ngoto a b\nhurt 10\n"));
            System.Console.SetOut(printed);
            try
            {
                // Main is private and static, so it is found by reflection; its one argument is
                // the temporary folder.
                MethodInfo main = Assembly.Load("AllfathersEye.Example").GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Equal(0, main.Invoke(null, new object[] { new[] { folder } }));
            }
            finally
            {
                // Restored in finally, so a failing run does not leave later tests reading or
                // writing these readers.
                System.Console.SetIn(typed);
                System.Console.SetOut(shown);
                // The start pointed chat and HTTPS at its own stand-in Twitch; the other tests expect the closed port.
                TwitchChatClient.ConnectPort = 9;
                HttpsClient.ConnectTo = "127.0.0.1:9";
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            Assert.Contains("hurt <hp>", printed.ToString());
            Assert.Contains("goto <x> <z>", printed.ToString());
            Assert.Contains("Health 15/25", printed.ToString());
        }
    }
}
