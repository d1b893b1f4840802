/*
 * Runs the built program end to end. Each test calls Run with an optional data file and the lines
 * to type, and Run starts Frontdoor.exe under mono on a free loopback port, waits until it
 * listens, then starts CSMTestApp.exe pointed at it through FRONTDOOR_URL. Run feeds the lines to
 * standard input, then returns standard output with that endpoint replaced by {frontdoor}, so
 * expected text does not depend on the port. The lines follow the prompts in order: a subscription
 * index, the resource URI, then menu choices ending with "q".
 */
namespace CSMTestApp.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    using Xunit;

    // Runs CSMTestApp.exe under Mono as its users do, against the management endpoint's stand-in
    // (stubs/Frontdoor) and with the sign-in library's stand-in, and reads what it prints.
    public class JobTests
    {
        // In stubs/Frontdoor/data.json: subscriptions 0 and 1 are the first tenant's, 2 the second's.
        private const string ResourceUri = "/subscriptions/5b2e6f10-0000-4000-8000-00000000b001/resourceGroups/rg-orders/providers/microsoft.storsimple/managers/order-0001";

        /// <summary>
        /// Used only with tests/data/single.json, where the tests expect Status: OK for it.
        /// </summary>
        private const string SingleResourceUri = "/subscriptions/5b2e6f10-0000-4000-8000-00000000b009/resourceGroups/rg/providers/microsoft.storsimple/managers/order-0009";

        /// <summary>
        /// Must match the program's prompt character for character, because the tests below match
        /// it exactly.
        /// </summary>
        private const string Menu = "Press 1 to get credentials, 2 to get shipping label and any other key to exist";

        /// <summary>
        /// Built once, when the class loads; every exe and data path below is relative to it.
        /// </summary>
        private static readonly string Root = FindRoot();

        /// <summary>
        /// Index 0 picks one of the first tenant's subscriptions, which owns the resource, so the
        /// token's tenant passes Frontdoor's owner check. Index 2 picks the second tenant's, so
        /// that check fails with InvalidAuthenticationTokenTenant.
        /// </summary>
        [Theory]
        [InlineData("0", "Status: OK")]
        [InlineData("2", "Status: Unauthorized")]
        public void SignInAndChooseSubscription_CallsCarryTheChosenTenantsHeader(string index, string status)
        {
            string output = Run(null, index, ResourceUri, "q");

            // Subscriptions of both tenants are listed, one per line, and the prompt ends without
            // a newline.
            Assert.Contains(" 0: 5b2e6f10-0000-4000-8000-00000000b001\n 1: 5b2e6f10-0000-4000-8000-00000000b002\n 2: 5b2e6f10-0000-4000-8000-00000000b003\nChoose subscription by index: ", output);
            Assert.Contains(status, output);
        }

        [Fact]
        public void GetResource_PrintsRequestUriStatusAndIndentedBody()
        {
            string output = Run(null, "0", ResourceUri, "q");

            // Status and body are indented four spaces, and the body's own indentation comes after
            // that.
            Assert.Contains("Request Uri: {frontdoor}" + ResourceUri + "?api-version=2018-01-01\n    Status: OK\n    {\n      \"id\":", output);
            Assert.Contains("\n      \"name\": \"order-0001\",\n", output);
        }

        [Fact]
        public void GetCredentials_PrintsListSecrets()
        {
            // "1" makes a POST to the resource URI plus "/listsecrets", which Frontdoor splits
            // into resource id and action name.
            string output = Run(null, "0", ResourceUri, "1", "q");

            Assert.Contains("Get Credentials action:\nRequest Uri: {frontdoor}" + ResourceUri + "/listsecrets?api-version=2018-01-01\n    Status: OK\n    [\n      {\n", output);
            Assert.Contains("\"devicePassword\": \"unlock-0001\"", output);
            Assert.Contains("Please see above for credentials and order details", output);
        }

        [Fact]
        public void GetShippingLabel_PrintsDownloadShippingLabel()
        {
            string output = Run(null, "0", ResourceUri, "2", "q");

            Assert.Contains("Get shipping label action:\nRequest Uri: {frontdoor}" + ResourceUri + "/downloadshippinglabel?api-version=2018-01-01\n    Status: OK\n", output);
            Assert.Contains("\"shippingLabelSasUri\": \"https://labels.example.com/order-0001.pdf?sig=label-0001\"", output);
            Assert.Contains("Get shipping label action executed successfully", output);
        }

        [Fact]
        public void AnyOtherKey_Leaves()
        {
            string output = Run(null, "0", ResourceUri, "q");

            // After "q" nothing follows the leaving message, so EndsWith also proves the loop
            // stops.
            Assert.EndsWith(Menu + "\nInvalid input given, please restart tool\n", output);
        }

        // The first tenant of single.json has no id, so no token can be had for it: it is skipped.
        [Fact]
        public void SingleSubscription_IsTakenWithoutAskingForAnIndex()
        {
            // No index line is given here, because only one subscription is expected.
            string output = Run("tests/data/single.json", SingleResourceUri, "q");

            // The refused tenant's exception message is the first thing printed.
            Assert.StartsWith("The authority names no tenant: https://login.windows.net/\n", output);
            Assert.DoesNotContain("Choose subscription by index", output);
            Assert.Contains("Status: OK\n    {\n      \"name\": \"order-0009\"\n    }\n", output);
        }

        // Object and array bodies are printed in the resource and credentials tests above.
        [Fact]
        public void PrintResponse_PrintsABareValueBody()
        {
            // Here the action body is a bare JSON string, printed quoted on its own indented line.
            string output = Run("tests/data/single.json", SingleResourceUri, "2", "q");

            Assert.Contains("/downloadshippinglabel?api-version=2018-01-01\n    Status: OK\n    \"https://labels.example.com/order-0009.pdf\"\n", output);
        }

        [Fact]
        public void UnknownResource_PrintsItsErrorBodyAndTheMenuGoesOn()
        {
            // Frontdoor answers 404 with an error object, and "1" afterwards shows the menu still
            // runs.
            string output = Run(null, "0", ResourceUri.Replace("order-0001", "order-9999"), "1", "q");

            Assert.Contains("    Status: NotFound\n    {\n      \"error\": {\n        \"code\": \"ResourceNotFound\",", output);
            Assert.Contains(Menu + "\nGet Credentials action:", output);
        }

        [Fact]
        public void MalformedResourceUri_IsReported()
        {
            // No "q" is needed, because the program stops before the menu.
            string output = Run(null, "0", "abc");

            Assert.Contains("Something wrong with the passed resource Uri, please restart the tool:", output);
            Assert.DoesNotContain(Menu, output);
        }

        // Starts the stand-in on a free loopback port with the given data file (its own by default),
        // runs the program with the input lines, and returns what it printed, its endpoint shown as {frontdoor}.
        private static string Run(string dataFile, params string[] lines)
        {
            // Port 0 lets the system choose a free port. Stopping the listener releases it for
            // Frontdoor to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string frontdoor = "http://127.0.0.1:" + port;

            Process stub = null, app = null;
            try
            {
                stub = Process.Start(MonoStart("stubs/Frontdoor/bin/Debug/net48/Frontdoor.exe", port + (dataFile == null ? "" : " " + Path.Combine(Root, dataFile))));
                // Frontdoor prints this only after its listener has started, so the program cannot
                // call it too early.
                Assert.StartsWith("Listening on", stub.StandardOutput.ReadLine());

                var startInfo = MonoStart("src/bin/Debug/net48/CSMTestApp.exe", "");
                startInfo.Environment["FRONTDOOR_URL"] = frontdoor;
                app = Process.Start(startInfo);
                // Reading starts before input is written, so a full output pipe cannot block the
                // program while the test writes.
                var output = app.StandardOutput.ReadToEndAsync();
                app.StandardInput.Write(string.Join("\n", lines) + "\n");
                // Closing input gives the program end of input after the last line.
                app.StandardInput.Close();
                // A program still waiting for input fails the test after 60 seconds instead of
                // hanging it.
                Assert.True(output.Wait(TimeSpan.FromSeconds(60)), "the program did not end");
                app.WaitForExit();
                // Even the error paths are expected to exit with 0.
                Assert.Equal(0, app.ExitCode);
                return output.Result.Replace(frontdoor, "{frontdoor}");
            }
            finally
            {
                // Frontdoor loops forever, so it is always killed here. The program is killed only
                // if it is still running.
                foreach (var process in new[] { app, stub })
                {
                    if (process != null && !process.HasExited)
                    {
                        process.Kill(true);
                    }

                    process?.Dispose();
                }
            }
        }

        private static ProcessStartInfo MonoStart(string exe, string arguments)
        {
            // Arguments are joined with spaces and not quoted, so Root and the data paths must not
            // contain spaces.
            return new ProcessStartInfo("mono", Path.Combine(Root, exe) + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
        }

        private static string FindRoot()
        {
            // Walks up from the test's output directory to the first one holding "stubs".
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            {
                directory = directory.Parent;
            }

            return directory.FullName;
        }
    }
}
