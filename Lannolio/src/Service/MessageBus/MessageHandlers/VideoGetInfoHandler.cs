/*
 * Answers "video.get-info" messages by running yt-dlp.exe from the application base directory on
 * the requested URL and returning the first JSON object it prints. The message's data.url and
 * data.params are turned into a quoted argument string, and the process's output and error streams
 * are read in parallel. The output is then checked and scanned line by line for objects starting
 * with {"id":. Every outcome, including exceptions, is serialized as a Message<object> whose data
 * holds code 0 with the JSON text or code -1 with an error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Service.Helpers;
using Lannolio.UpdateService.Logger;
using Service.MessageBus.Messages;

namespace Service.MessageBus.MessageHandlers
{
    /// <summary>
    /// 视频信息分析处理类
    /// </summary>
    public class VideoGetInfoHandler : IMessageHandler
    {
        public const string ActionName = "video.get-info";

        public string Handle(MessageBase message, string messageText)
        {
            try
            {
                // Invalid JSON throws here and is turned into an error response by the catch
                // below; a missing data or url gives "".
                var (url, paramArray) = ParseMessage(messageText);
                if (string.IsNullOrEmpty(url))
                {
                    return CreateErrorResponse(message.Id, "URL is missing.");
                }

                var command = BuildYtDlpCommand(url, paramArray);
                IoCContainer.IoC.Resolve<ILogger>().Info("VideoGetInfo", "Executing: " + command);

                // .Result blocks the calling thread until both streams are drained and yt-dlp has
                // exited.
                var (output, errors) = RunYtDlpCommandAsync(command).Result;

                // Output of 10 characters or fewer counts as no data, and stderr text, when there
                // is any, becomes the error message.
                if (string.IsNullOrWhiteSpace(output) || output.Length <= 10)
                {
                    return CreateErrorResponse(message.Id, string.IsNullOrWhiteSpace(errors) ? "empty data" : errors);
                }

                var jsonObjects = ExtractJsonObjects(output);
                if (jsonObjects.Count == 0)
                {
                    return CreateErrorResponse(message.Id, "no JSON content extracted");
                }

                // Only the first matched object is returned, and any later lines are dropped.
                return CreateSuccessResponse(message.Id, jsonObjects[0]);
            }
            catch (Exception ex)
            {
                IoCContainer.IoC.Resolve<ILogger>().Exception("VideoGetInfoHandler", ex);
                return CreateErrorResponse(message.Id, "Execution failed: " + ex.Message);
            }
        }

        private (string url, JArray param) ParseMessage(string messageText)
        {
            var data = JObject.Parse(messageText)["data"];
            string url = data?["url"]?.ToString() ?? "";
            var param = data?["params"] as JArray;
            return (url, param);
        }

        private string BuildYtDlpCommand(string url, JArray paramArray)
        {
            var sb = new StringBuilder();

            sb.Append("--quiet --no-warnings --ignore-no-formats-error -j");

            if (paramArray != null)
            {
                foreach (var item in paramArray)
                {
                    if (item is JObject obj)
                    {
                        // An object item such as {"key":"format","value":"best"} becomes
                        // "--format" "best", and an empty value adds the flag alone; a string item
                        // such as "no-playlist" becomes "--no-playlist"; other token types are
                        // skipped.
                        var key = obj["key"]?.ToString();
                        var value = obj["value"]?.ToString();
                        if (!string.IsNullOrEmpty(key))
                        {
                            sb.Append(" ").Append(QuoteArgument("--" + key));
                            if (!string.IsNullOrEmpty(value))
                            {
                                sb.Append(" ").Append(QuoteArgument(value));
                            }
                        }
                    }
                    else if (item.Type == JTokenType.String)
                    {
                        sb.Append(" ").Append(QuoteArgument("--" + item));
                    }
                }
            }

            // "--" ends option parsing, so a URL that starts with "-" is not read as an option.
            sb.Append(" -- ").Append(QuoteArgument(url));

            return sb.ToString();
        }

        /// <summary>
        /// Wraps the value in double quotes following Windows command-line rules: backslashes stay
        /// literal unless they come before a quote. For a\"b, the single backslash before the quote
        /// becomes 1*2+1=3, giving "a\\\"b". Trailing backslashes are doubled, so c:\d\ becomes
        /// "c:\d\\" and the closing quote stays unescaped.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// 异步并行读取 StandardOutput 和 StandardError
        /// </summary>
        private async Task<(string output, string errors)> RunYtDlpCommandAsync(string command)
        {
            string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yt-dlp.exe");
            var startInfo = new ProcessStartInfo(exePath, command)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };

            using (var process = new Process { StartInfo = startInfo })
            {
                process.Start();

                // Both pipes are read at the same time so that the process cannot stall on a full
                // stderr buffer while stdout is being read to its end.
                var outputBuilder = new StringBuilder();
                var errorBuilder = new StringBuilder();

                // 並行讀取
                var outputTask = Task.Run(() => outputBuilder.Append(process.StandardOutput.ReadToEnd()));
                var errorTask = Task.Run(() => errorBuilder.Append(process.StandardError.ReadToEnd()));

                await Task.WhenAll(outputTask, errorTask);

                // The streams are already at their end here; this waits for the process to exit
                // before it is disposed.
                process.WaitForExit();

                return (outputBuilder.ToString(), errorBuilder.ToString());
            }
        }

        // 用 Regex 提取多個完整 JSON 物件（只適用於 yt-dlp 多行輸出）
        private List<string> ExtractJsonObjects(string rawText)
        {
            var results = new List<string>();
            // Without Singleline mode, .* does not cross newlines, so each match runs from {"id":
            // to the last } on that same line.
            string pattern = "\\{\"id\":.*\\}"; // 每行一個物件，貪婪匹配到該行最後的 }
            var matches = Regex.Matches(rawText, pattern);

            foreach (Match m in matches)
            {
                results.Add(m.Value);
            }

            return results;
        }

        private string CreateSuccessResponse(string messageId, string json)
        {
            var response = new Message<object>();
            response.PrepareResponse(messageId);
            // The JSON goes in as a string, so it is serialized as an escaped string value and not
            // as a nested object.
            response.Data = new { code = 0, message = json };
            return JsonConvert.SerializeObject(response);
        }

        private string CreateErrorResponse(string messageId, string errorMessage)
        {
            var response = new Message<object>();
            response.PrepareResponse(messageId);
            response.Data = new { code = -1, message = errorMessage };
            return JsonConvert.SerializeObject(response);
        }

        public void PostHandle(string action)
        {
        }
    }
}
