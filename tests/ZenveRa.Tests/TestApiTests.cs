/*
 * Runs the form's connection test against a local Gateway stub that accepts only sk-good. It
 * checks the log for the untried empty-key case, success, a rejected key and an unreachable
 * server.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace ZenveRa.Tests
{
    public class TestApiTests
    {
        /// <summary>
        /// Binding port 0 lets the system pick a free port, which is read and released. It stays
        /// free only until something else takes it.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void TestButtonReportsSuccessRejectedKeyAndNoServer()
        {
            Window.Reset();
            int port = FreePort();
            var gateway = new ZenveRa.Stubs.Gateway(port, "sk-good", new[] { "gpt-4o" });
            gateway.Start();
            try
            {
                using (var form = Window.Open())
                {
                    var key = form.Get<TextBox>("txtApiKey");
                    var baseUrl = form.Get<TextBox>("txtBaseUrl");
                    baseUrl.Text = $"http://127.0.0.1:{port}/v1/";

                    // With the key box empty, pressing Test must not start a check at all.
                    form.Press("btnTestApi");
                    Assert.DoesNotContain("Đang kiểm tra", form.Log());

                    key.Text = "sk-good";
                    form.Press("btnTestApi");
                    // The base URL was typed with a trailing slash, yet the log shows a single
                    // slash before models. So the slash is trimmed before /models is appended.
                    Assert.Contains($"Đang kiểm tra kết nối tới http://127.0.0.1:{port}/v1/models", form.Log());
                    Assert.Contains("[✓] Kết nối THÀNH CÔNG! Máy chủ Renvetix API phản hồi HTTP 200 OK.", form.Log());
                    Assert.Contains("[✓] Cổng Gateway sẵn sàng", form.Log());

                    key.Text = "sk-wrong";
                    form.Press("btnTestApi");
                    Assert.Contains("[!] Lỗi máy chủ HTTP 401", form.Log());

                    // A second free port has no listener, so the request fails to connect. The
                    // button must still be enabled afterwards.
                    baseUrl.Text = $"http://127.0.0.1:{FreePort()}/v1";
                    form.Press("btnTestApi");
                    Assert.Contains("[X] Không thể kết nối", form.Log());
                    Assert.True(form.Get<Button>("btnTestApi").Enabled);
                }
            }
            finally
            {
                // Stopping in finally closes the stub's listener even when an assertion above
                // fails.
                gateway.Stop();
            }
        }
    }
}
