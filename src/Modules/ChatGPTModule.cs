/*
 * Sends a prompt from the /gpt chat command or from the window to a local Ollama server, and shows
 * the answer in game chat and in an editable preview. GPTCommand and the Send button both call
 * SendPrompt. SendPrompt posts one non-streaming chat request with the system prompt, splits the
 * reply into chat lines and reports progress through requestStatus, which Draw displays. The
 * isSending flag and the one current cancellation source are shared by SendPrompt, CancelRequest
 * and Draw, so a second send is turned away while a request is pending. Settings are copied from
 * Configuration into fields at construction and on ReloadConfiguration, edited in Draw, and
 * written back only by SaveConfiguration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Utility.Raii;
using Dalamud.Plugin.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZeroTweaks.Windows;

namespace ZeroTweaks.Modules
{
    public class ChatGPTModule : IDisposable
    {
        private readonly IChatGui chatGui;

        private string configKey = string.Empty;
        private int configMaxTokens;
        private bool configLineBreaks;
        /// <summary>
        /// Fixed 256-byte UTF-8 copy of configKey. LoadConfiguration zero-fills it and copies in at
        /// most 256 bytes, and SaveConfiguration decodes it and trims the trailing zero bytes back
        /// into configKey.
        /// </summary>
        private byte[] configKeyBuffer = new byte[256];
        private bool configAdditionalInfo;
        private bool configShowPrompt;
        /// <summary>
        /// The client's own timeout is disabled, so the two-minute cancellation source that
        /// SendPrompt creates for each request is what ends a slow request.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        private readonly Configuration configuration;
        private string userPrompt = string.Empty;
        private string chatGptResponse = string.Empty;
        private string requestStatus = "Ready.";
        /// <summary>
        /// Created anew for each request and disposed at the start of the next one or in Dispose.
        /// CancelRequest cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource? requestCancellation;
        /// <summary>
        /// True from the start of a request until SendPrompt's finally block. Draw uses it to
        /// disable the Send button and show the Cancel button.
        /// </summary>
        private bool isSending;
        private string systemPromptText = string.Empty;
        /// <summary>
        /// Plugin konstruktor.
        /// </summary>
        /// <param name="chatGui">ChatGUI Schnittstelle</param>
        public ChatGPTModule(IChatGui chatGui, Configuration config)
        {
            this.chatGui = chatGui;
            this.configuration = config;
            // The fields must be filled before Draw or SendPrompt reads them.
            LoadConfiguration();
        }

        #region GPT-3 Command

        /// <summary>
        /// Main command to send a user prompt to the local model and receive a response.
        /// </summary>
        /// <param name="command">command to send. i.e. /gpt or /chatgpt</param>
        /// <param name="args">Users prompt</param>
        public void GPTCommand(string command, string args)
        {
            // An argument of exactly cfg, compared case-sensitively, is consumed here without
            // sending a prompt or printing anything.
            if (args == "cfg")
            {
            }
            else if (string.IsNullOrWhiteSpace(args))
            {
                chatGui.Print($"ChatGPT>> Please enter a prompt after the /gpt command.");
            }
            else
            {
                // The task is not awaited, so the command returns at once. SendPrompt catches its
                // own exceptions and reports through chat and requestStatus.
                _ = SendPrompt(args);
            }
        }
        /// <summary>
        /// Main method to send a prompt to the local model and return the response in chat.
        /// </summary>
        /// <param name="input">message to send to the local model</param>
        private async Task SendPrompt(string input)
        {
            // The check and the set of isSending below both run before the first await. A call
            // made while an earlier request is still pending therefore returns here and only
            // changes the status text.
            if (isSending)
            {
                this.requestStatus = "A request is already running.";
                return;
            }

            if (string.IsNullOrWhiteSpace(input))
            {
                this.requestStatus = "Enter a prompt first.";
                return;
            }

            this.isSending = true;
            this.requestStatus = "Waiting for Ollama...";
            // Disposing here is reached only when isSending is false, which means the previous
            // request's catch blocks have finished using the old source.
            requestCancellation?.Dispose();
            // A source created with a delay cancels itself after two minutes. CancelRequest can
            // cancel it earlier.
            requestCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var cancellationToken = requestCancellation.Token;

            // The system message goes first, then the user's text. stream false asks for one
            // complete JSON reply. num_predict is configMaxTokens clamped to 1..8192, so a
            // negative value becomes 1 and 10000 becomes 8192.
            var content = new StringContent(JsonConvert.SerializeObject(new
            {
                model = "llama3.2",
                messages = new[]
                {
                    new { role = "system", content = this.systemPromptText },
                    new { role = "user", content = input }
                },
                stream = false,
                options = new { num_predict = Math.Clamp(this.configMaxTokens, 1, 8192) },
            }), Encoding.UTF8, "application/json");

            try
            {
                // One token covers both sending and reading the body, so the two-minute limit
                // applies to the whole exchange with the local server.
                using var response = await this.httpClient.PostAsync("http://localhost:11434/api/chat", content, cancellationToken);
                var responseString = await response.Content.ReadAsStringAsync(cancellationToken);

                // The body is read before the status check, but for an error response only the
                // status code and the reason phrase are reported.
                if (!response.IsSuccessStatusCode)
                {
                    this.requestStatus = $"Ollama returned {(int)response.StatusCode}: {response.ReasonPhrase}";
                    this.chatGui.PrintError("Ollama>> " + this.requestStatus);
                    return;
                }

                var json = JObject.Parse(responseString);
                // The reply text is read from message.content. If that key is missing or empty,
                // the no-text message below is shown. A body that is not JSON makes Parse throw,
                // which ends in the general catch.
                var generatedContent = json["message"]?["content"]?.ToString();
                if (string.IsNullOrEmpty(generatedContent))
                {
                    this.requestStatus = "Ollama returned no response text.";
                    this.chatGui.PrintError("Ollama>> " + this.requestStatus);
                    return;
                }

                // Stored before line breaks are removed, so the preview and the copy field in Draw
                // keep the model's original formatting.
                this.chatGptResponse = generatedContent;

                if (this.configLineBreaks)
                {
                    // Each line break becomes a space, so words on either side of a break stay
                    // apart.
                    generatedContent = generatedContent.Replace("\r", "").Replace("\n", " ");
                }

                // Splits the text into chat lines of at most 1000 characters, ending each at
                // whitespace or the end of the text where there is any; a run of more than 1000
                // characters without whitespace is cut every 1000 characters. A 2500-character
                // reply with spaces becomes three or more chunks. "." does not match newlines, so
                // text kept with line breaks is split at them as well.
                var results = Regex.Matches(generatedContent, ".{1,1000}(\\s+|$)|.{1,1000}").Select(match => match.Value).ToArray();

                // The length shown is measured after any line-break removal, and the chunk count
                // is the number of Ollama lines printed below.
                if (this.configAdditionalInfo)
                {
                    this.chatGui.Print("Ollama>>\n" +
                                       $"prompt: {input}\n" +
                                       $"model: llama3.2\n" +
                                       $"response length: {generatedContent.Length}\n" +
                                       $"chunks: {results.Length}");
                }

                if (this.configShowPrompt)
                {
                    this.chatGui.Print($"Ollama Prompt: {input}");
                }

                // Each chunk becomes its own chat line, printed in order after the optional info
                // line and prompt line.
                foreach (var completion in results)
                {
                    this.chatGui.Print($"Ollama: {completion}");
                }

                this.requestStatus = "Response received.";
            }
            catch (OperationCanceledException)
            {
                // A Cancel click and the two-minute delay both mark the source as cancelled, so
                // one message covers both cases. The other text appears only when the cancellation
                // was not raised through this source.
                this.requestStatus = requestCancellation?.IsCancellationRequested == true
                    ? "Request cancelled or timed out after two minutes."
                    : "Request cancelled.";
                this.chatGui.PrintError("Ollama>> " + this.requestStatus);
            }
            catch (HttpRequestException exception)
            {
                this.requestStatus = "Could not reach Ollama: " + exception.Message;
                this.chatGui.PrintError("Ollama>> " + this.requestStatus);
            }
            catch (Exception exception)
            {
                this.requestStatus = "Request failed: " + exception.Message;
                // Only unexpected failures are written to the log. Cancellations and HTTP failures
                // are shown in chat and in the status alone.
                Plugin.Log.Warning(exception, "The local AI request failed.");
                this.chatGui.PrintError("Ollama>> " + this.requestStatus);
            }
            finally
            {
                // Runs on every path, including the early returns after an error status or an
                // empty reply, so the Send button is enabled again.
                this.isSending = false;
            }
        }

        public void CancelRequest()
        {
            // Only signals the current source. The OperationCanceledException branch of SendPrompt
            // then sets the status and prints the message.
            this.requestCancellation?.Cancel();
        }

        public void ReloadConfiguration()
        {
            LoadConfiguration();
        }

        public void Dispose()
        {
            // Cancels any pending request, then releases the source and the shared HTTP client.
            this.requestCancellation?.Cancel();
            this.requestCancellation?.Dispose();
            this.httpClient.Dispose();
        }

        #endregion

        #region Renderer
        public void Draw()
        {
            // The card heights here are fixed, except for the response card below, whose height
            // grows with the wrapped reply.
            LootUi.DrawCard("##OllamaRuntime", 112.0f, () =>
            {
                LootUi.DrawSectionHeader(
                    "Ollama runtime",
                    "Install Ollama once, then start the configured llama3.2 model locally.",
                    LootTheme.Need);

                if (LootUi.PrimaryButton("Download Ollama"))
                {
                    // UseShellExecute makes the shell open the download page in the default
                    // browser instead of starting it as a program.
                    Process.Start(new ProcessStartInfo("https://ollama.com/download")
                    {
                        UseShellExecute = true
                    });
                }
                ImGui.SameLine();
                if (LootUi.GoldButton("Start Ollama"))
                {
                    try
                    {
                        // The launcher is written to a Resources folder next to the plugin
                        // assembly, and the folder is created if it is missing. If the assembly
                        // directory is unknown, the current directory is used.
                        var resourcesDirectory = Path.Combine(
                            Plugin.PluginInterface.AssemblyLocation.Directory?.FullName ?? ".",
                            "Resources");
                        var launcherPath = Path.Combine(resourcesDirectory, "OllamaStart.bat");
                        Directory.CreateDirectory(resourcesDirectory);
                        // The batch script changes to the per-user Ollama install folder, opens a
                        // console window running the llama3.2 model, and then waits for a key. The
                        // file is rewritten on every click.
                        const string launcher = "@echo off\ncd /d \"%USERPROFILE%\\AppData\\Local\\Programs\\Ollama\"\necho Starte Ollama...\nstart cmd /k \"ollama run llama3.2\"\npause";
                        // Written without a byte-order mark, because cmd would read a BOM as part
                        // of the first command.
                        File.WriteAllText(launcherPath, launcher, new UTF8Encoding(false));

                        Process.Start(new ProcessStartInfo
                        {
                            FileName = launcherPath,
                            UseShellExecute = true,
                        });
                        // Process.Start returns as soon as the script is launched, so this message
                        // does not wait for the model to be ready.
                        this.chatGui.Print("Ollama was started.");
                    }
                    catch (Exception exception)
                    {
                        // Any failure while writing or launching the script is shown in chat and
                        // does not propagate into the draw loop.
                        this.chatGui.PrintError("Ollama could not be started: " + exception.Message);
                    }
                }
            }, LootTheme.Need);
            ImGui.Spacing();

            LootUi.DrawCard("##OllamaConfiguration", 260.0f, () =>
            {
                LootUi.DrawSectionHeader(
                    "Model instructions",
                    "This system prompt is sent before every request.",
                    LootTheme.Gold);
                // This edits the field directly. SendPrompt uses the new text, and the checkboxes
                // below, on the next request even without saving, but the changes reach
                // Configuration only through Save Settings.
                ImGui.InputTextMultiline("##SystemPrompt", ref this.systemPromptText, 1000, new System.Numerics.Vector2(-1, 72));
                ImGui.Checkbox("Remove line breaks", ref this.configLineBreaks);
                ImGui.SameLine();
                ImGui.Checkbox("Show prompt in chat", ref this.configShowPrompt);
                ImGui.Checkbox("Show additional request info", ref this.configAdditionalInfo);

                if (LootUi.GoldButton("Save Settings"))
                {
                    // Also writes configKey and configMaxTokens, which this window does not edit,
                    // back from their current field values.
                    SaveConfiguration();
                }
            }, LootTheme.Gold);
            ImGui.Spacing();

            LootUi.DrawCard("##OllamaPrompt", 210.0f, () =>
            {
                LootUi.DrawSectionHeader("Prompt", "Send a request to the local model.", LootTheme.Greed);
                ImGui.InputTextMultiline("##PromptInput", ref this.userPrompt, 1000, new System.Numerics.Vector2(-1, 82));
                // The disposable scope ends the disabled state right after the Send button, so the
                // Cancel button below stays clickable.
                using (ImRaii.Disabled(this.isSending))
                {
                    if (LootUi.PrimaryButton("Send to Ollama"))
                    {
                        // Sends the text box contents as they are. The box is not cleared after
                        // sending.
                        _ = SendPrompt(this.userPrompt);
                    }
                }
                if (this.isSending)
                {
                    ImGui.SameLine();
                    if (ImGui.Button("Cancel request"))
                    {
                        CancelRequest();
                    }
                }
                var statusColor = this.isSending ? LootTheme.Waiting : LootTheme.Muted;
                ImGui.TextColored(statusColor, this.requestStatus);
            }, LootTheme.Greed);
            ImGui.Spacing();

            // The preview height follows the wrapped text. Width is the available width minus 48,
            // with a floor of 180. Height is the measured text height plus 20, with a floor of 44.
            // For example, text measuring 100 high gives 120, which makes the card 320 tall.
            var responsePreview = string.IsNullOrWhiteSpace(this.chatGptResponse) ? "No response yet." : this.chatGptResponse;
            var previewWidth = Math.Max(180.0f, ImGui.GetContentRegionAvail().X - 48.0f);
            var responsePreviewHeight = Math.Max(44.0f, ImGui.CalcTextSize(responsePreview, false, previewWidth).Y + 20.0f);
            LootUi.DrawCard("##OllamaResponse", 200.0f + responsePreviewHeight, () =>
            {
                LootUi.DrawSectionHeader("Response", "Review the wrapped result or edit it before copying.", LootTheme.Success);
                // Pushed before BeginChild so the box uses the input background. The pops below
                // undo the wrap position and then the color, the reverse of the push order.
                ImGui.PushStyleColor(ImGuiCol.ChildBg, LootTheme.Input);
                ImGui.PushTextWrapPos();
                // Scrolling is turned off because the child is already sized to the full height of
                // the wrapped text.
                ImGui.BeginChild("ResponseBox", new System.Numerics.Vector2(-1, responsePreviewHeight), true, ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse);
                ImGui.TextWrapped(responsePreview);
                ImGui.EndChild();
                ImGui.PopTextWrapPos();
                ImGui.PopStyleColor();
                ImGui.TextColored(LootTheme.Muted, "Editable response");
                // Edits chatGptResponse itself, so both the preview above and the copy button use
                // the edited text. The input is limited to 4000.
                ImGui.InputTextMultiline("##ResponseText", ref this.chatGptResponse, 4000, new System.Numerics.Vector2(-1, 74));
                if (LootUi.GoldButton("Copy Response"))
                {
                    ImGui.SetClipboardText(this.chatGptResponse);
                    this.chatGui.Print("Ollama>> Response copied to clipboard.");
                }
            }, LootTheme.Success);
            ImGui.Spacing();
        }
        #endregion

        #region Configuration
        /// <summary>
        /// Load config variables to use in the plugin.
        /// </summary>
        private void LoadConfiguration()
        {
            this.configKey = this.configuration.ApiKey;
            // A stored 0 counts as unset and becomes 256. Any other value, including a negative
            // one, is kept here and clamped only when a request is built.
            this.configMaxTokens = this.configuration.MaxTokens != 0 ? this.configuration.MaxTokens : 256;
            this.configLineBreaks = this.configuration.RemoveLineBreaks;
            this.configAdditionalInfo = this.configuration.ShowAdditionalInfo;
            this.systemPromptText = this.configuration.SystemPrompt ?? string.Empty;
            this.configShowPrompt = this.configuration.ShowPrompt;

            // A key longer than 256 bytes is cut to fit. The rest of the buffer stays zero so that
            // SaveConfiguration can trim it off.
            byte[] buffer = Encoding.UTF8.GetBytes(this.configKey ?? string.Empty);
            Array.Clear(this.configKeyBuffer, 0, this.configKeyBuffer.Length);
            Array.Copy(buffer, this.configKeyBuffer, Math.Min(buffer.Length, this.configKeyBuffer.Length));
        }
        /// <summary>
        /// Save the config variables to disk.
        /// </summary>
        private void SaveConfiguration()
        {
            // The trailing zero bytes are the unused part of the buffer, so trimming them leaves
            // only the key text.
            this.configKey = Encoding.UTF8.GetString(this.configKeyBuffer).TrimEnd('\0');
            this.configuration.ApiKey = this.configKey;
            this.configuration.MaxTokens = this.configMaxTokens;
            this.configuration.SystemPrompt = this.systemPromptText;
            this.configuration.RemoveLineBreaks = this.configLineBreaks;
            this.configuration.ShowAdditionalInfo = this.configAdditionalInfo;
            this.configuration.ShowPrompt = this.configShowPrompt;
            // Persists this same Configuration instance through the plugin interface.
            Plugin.PluginInterface.SavePluginConfig(this.configuration);
        }
        #endregion
    }
}
