/*
 * Drives MainForm through its private controls and reads back the files it writes. The tests cover
 * tool detection and key prefill when the form opens, Apply across every target, Apply carrying on
 * past a target that fails, Restore from backups, and the command-line entry through
 * MainForm.Main. All of them share HOME, the environment keys and the current folder. Window.cs
 * therefore turns off parallel runs for the whole assembly, and each test begins by wiping that
 * shared state.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ZenveRa.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Port 1 is never contacted here. The URL only has to appear in the written configs, where
        /// its exact form is compared.
        /// </summary>
        private const string Url = "http://127.0.0.1:1/v1";

        /// <summary>
        /// xUnit builds a new instance for each test, so Window.Reset runs before every test.
        /// Without it, folders and environment keys left by an earlier test would show up as
        /// detected tools or as a prefilled key.
        /// </summary>
        public JobTests()
        {
            Window.Reset();
        }

        [Fact]
        public void MainWindowDetectsInstalledToolsAndPrefillsAnSkKey()
        {
            // Only the Cursor folder under AppData and the .continue folder under HOME exist. So
            // exactly those two checkboxes get the detected mark, and the seven others must not.
            Directory.CreateDirectory(Path.Combine(Window.AppData, "Cursor"));
            Directory.CreateDirectory(Path.Combine(Window.Home, ".continue"));
            Environment.SetEnvironmentVariable("RENVETIX_API_KEY", "sk-from-env-123456");

            using (var form = Window.Open())
            {
                Assert.Contains("(Phát hiện)", form.Get<CheckBox>("chkCursor").Text);
                Assert.Contains("(Phát hiện)", form.Get<CheckBox>("chkContinue").Text);
                foreach (string box in new[] { "chkCline", "chkRooCode", "chkAntigravity", "chkClaude", "chkWindsurf", "chkOpenCode", "chkZed" })
                    Assert.DoesNotContain("(Phát hiện)", form.Get<CheckBox>(box).Text);
                Assert.Equal("sk-from-env-123456", form.Get<TextBox>("txtApiKey").Text);
                // The log shows the key cut short with an ellipsis, and this checks for that
                // shortened form.
                Assert.Contains("sk-from-env-...", form.Log());
            }

            // A value without the sk- prefix is not taken, so the key box stays empty.
            Environment.SetEnvironmentVariable("RENVETIX_API_KEY", "not-an-sk-key");
            using (var form = Window.Open())
                Assert.Equal("", form.Get<TextBox>("txtApiKey").Text);
        }

        [Fact]
        public void ApplyWritesEveryTargetAndKeepsOtherSettings()
        {
            string cursor = Path.Combine(Window.AppData, "Cursor", "User", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(cursor));
            File.WriteAllText(cursor, "{\n  \"editor.fontSize\": 14\n}");

            using (var form = Window.Open())
            {
                // Reset cleared the environment keys, so the key box is empty and Apply must write
                // nothing: no backup, no .env and no aider config.
                form.Press("btnAutoConfig");
                Assert.False(File.Exists(cursor + ".renvetix.bak"));
                Assert.False(File.Exists(Path.Combine(Window.Work, ".env")));
                Assert.False(File.Exists(Path.Combine(Window.Home, ".aider.conf.yml")));

                form.Get<TextBox>("txtApiKey").Text = "sk-apply";
                // The trailing slash typed here must be gone from every written file, since the
                // checks below compare against Url without it.
                form.Get<TextBox>("txtBaseUrl").Text = Url + "/";
                form.Get<ComboBox>("cboModel").Text = "gpt-4o";
                form.Get<ComboBox>("cboFastModel").Text = "gpt-4o-mini";
                form.Press("btnAutoConfig");
                Assert.Contains("thành công 12 công cụ", form.Log());
            }

            // The Cursor file must keep editor.fontSize and gain the three Cursor keys. Its backup
            // must hold the exact text from before Apply.
            string settings = File.ReadAllText(cursor);
            Assert.Contains("\"editor.fontSize\": 14", settings);
            Assert.Contains("\"cursor.general.openaiBaseUrl\": \"" + Url + "\"", settings);
            Assert.Contains("\"cursor.general.openaiApiKey\": \"sk-apply\"", settings);
            Assert.Contains("\"cursor.general.useOpenAI\": true", settings);
            Assert.Equal("{\n  \"editor.fontSize\": 14\n}", File.ReadAllText(cursor + ".renvetix.bak"));

            string vscode = Window.Read(Window.AppData, "Code", "User", "settings.json");
            Assert.Contains("\"cline.openAiModelId\": \"gpt-4o\"", vscode);
            Assert.Contains("\"roo-cline.openAiBaseUrl\": \"" + Url + "\"", vscode);
            Assert.Contains("\"windsurf.openaiApiKey\": \"sk-apply\"", Window.Read(Window.AppData, "Windsurf", "User", "settings.json"));
            Assert.Contains("\"language_models.openai.api_url\": \"" + Url + "\"", Window.Read(Window.AppData, "Zed", "settings.json"));
            // Claude gets the base URL with its /v1 removed, unlike the other tools.
            Assert.Contains("\"ANTHROPIC_BASE_URL\": \"http://127.0.0.1:1\"", Window.Read(Window.AppData, "Claude", "claude_desktop_config.json"));
            Assert.Contains("\"model\": \"gpt-4o\"", Window.Read(Window.Home, ".gemini", "antigravity", "config.json"));
            Assert.Contains("\"api_base\": \"" + Url + "\"", Window.Read(Window.Home, ".opencode", "config.json"));
            // The autocomplete entry takes the fast model, not the main one. The pattern needs
            // gpt-4o-mini before the first closing brace after tabAutocompleteModel.
            Assert.Matches("tabAutocompleteModel[^}]*\"model\": \"gpt-4o-mini\"", Window.Read(Window.Home, ".continue", "config.json"));
            // The aider file is compared whole after CRLF is folded to LF, so it must hold exactly
            // these five lines. Its editor-model is deepseek-r1 although the test never sets it.
            Assert.Equal("openai-api-base: " + Url + "\nopenai-api-key: sk-apply\nmodel: openai/gpt-4o\neditor-model: openai/deepseek-r1\nstream: true\n",
                Window.Read(Window.Home, ".aider.conf.yml").Replace("\r\n", "\n"));
            // .env is checked with Contains, so other lines may follow these two.
            Assert.Contains("OPENAI_BASE_URL=" + Url + "\nOPENAI_API_KEY=sk-apply\n", Window.Read(Window.Work, ".env"));
        }

        [Fact]
        public void ApplyGoesOnPastATargetThatFails()
        {
            // A folder where Cursor's settings.json should be makes that one write fail.
            Directory.CreateDirectory(Path.Combine(Window.AppData, "Cursor", "User", "settings.json"));
            using (var form = Window.Open())
            {
                form.Get<TextBox>("txtApiKey").Text = "sk-apply";
                form.Press("btnAutoConfig");
                Assert.Contains("[!] Cursor IDE thất bại", form.Log());
                Assert.Contains("thành công 11 công cụ", form.Log());
                // After a target fails, the button is enabled again, and the remaining targets
                // still count as successes.
                Assert.True(form.Get<Button>("btnAutoConfig").Enabled);
            }
            // The .env file exists, so targets after the failing one were still written.
            Assert.True(File.Exists(Path.Combine(Window.Work, ".env")));
        }

        [Fact]
        public void RestoreBringsBackTheOriginalsAndRemovesTheBackups()
        {
            string cursor = Path.Combine(Window.AppData, "Cursor", "User", "settings.json");
            string aider = Path.Combine(Window.Home, ".aider.conf.yml");
            string opencode = Path.Combine(Window.Home, ".opencode", "config.json");
            // Cline and Roo Code (both checked) write the same VS Code settings.json.
            string vscode = Path.Combine(Window.AppData, "Code", "User", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(cursor));
            Directory.CreateDirectory(Path.GetDirectoryName(vscode));
            File.WriteAllText(cursor, "{ \"cursor.general.openaiApiKey\": \"sk-old\" }");
            File.WriteAllText(vscode, "{ \"editor.fontSize\": 14 }");
            File.WriteAllText(aider, "model: old\n");

            using (var form = Window.Open())
            {
                form.Get<TextBox>("txtApiKey").Text = "sk-new";
                form.Press("btnAutoConfig");
                Assert.Contains("sk-new", File.ReadAllText(cursor));
                // OpenCode had no config before Apply, so only a legacy backup stands for it.
                File.WriteAllText(opencode + ".valvator.bak", "legacy");

                // Restore must put back each original from its .renvetix.bak. Where only a
                // .valvator.bak exists, it must use that instead, and it must delete the backups
                // it used.
                form.Press("btnRestore");
            }

            Assert.Equal("{ \"cursor.general.openaiApiKey\": \"sk-old\" }", File.ReadAllText(cursor));
            Assert.Equal("model: old\n", File.ReadAllText(aider));
            Assert.Equal("legacy", File.ReadAllText(opencode));
            // The VS Code file must return to its text from before Apply, although Cline and Roo
            // Code each wrote it. So the backup that counts is the one taken before the first of
            // those writes.
            Assert.Equal("{ \"editor.fontSize\": 14 }", File.ReadAllText(vscode));
            Assert.False(File.Exists(cursor + ".renvetix.bak"));
            Assert.False(File.Exists(aider + ".renvetix.bak"));
            Assert.False(File.Exists(opencode + ".valvator.bak"));
        }

        [Fact]
        public void ConsoleModeWritesAiderAndEnvOrPrintsUsage()
        {
            string aider = Path.Combine(Window.Home, ".aider.conf.yml");
            string env = Path.Combine(Window.Work, ".env");
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is redirected so the usage message can be read. The finally block
            // puts the real writer back for later tests.
            Console.SetOut(output);
            try
            {
                // Without --key, Main prints the missing-parameter message and writes neither
                // file.
                MainForm.Main(new[] { "--model", "gpt-4o" });
                Assert.Contains("Thiếu tham số --key", output.ToString());
                Assert.False(File.Exists(aider));
                Assert.False(File.Exists(env));

                MainForm.Main(new[] { "--key", "sk-cli", "--model", "gpt-4o", "--base-url", Url + "/" });
                // Console mode writes a three-line aider file, with no editor-model or stream
                // lines unlike Apply. It also writes a four-line .env that stores the key a second
                // time as RENVETIX_API_KEY and adds the model.
                Assert.Equal("openai-api-base: " + Url + "\nopenai-api-key: sk-cli\nmodel: openai/gpt-4o\n", File.ReadAllText(aider));
                Assert.Equal("OPENAI_BASE_URL=" + Url + "\nOPENAI_API_KEY=sk-cli\nRENVETIX_API_KEY=sk-cli\nMODEL=gpt-4o\n", File.ReadAllText(env));

                // Short flags; a flag with no value after it is ignored, so the defaults stand.
                MainForm.Main(new[] { "-k", "sk-short", "-m" });
                // The aider file is replaced whole, not merged. It now shows the default base URL
                // and model, because -m had nothing after it.
                Assert.Equal("openai-api-base: https://gateway.example/v1\nopenai-api-key: sk-short\nmodel: openai/claude-3-7-sonnet\n", File.ReadAllText(aider));
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
