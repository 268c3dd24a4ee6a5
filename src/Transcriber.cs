/*
 * Turns audio samples into text with Whisper, using model files kept under the user's local
 * application data. Download fetches a model once. Transcribe loads a factory for the requested
 * model and keeps it until a different model is asked for. Dispose releases the loaded model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Whisper.net;
using Whisper.net.Ggml;

namespace Oblerio
{
    /// <summary>Local transcription with Whisper. Models download on first use and stay put.</summary>
    public sealed class Transcriber : IDisposable
    {
        private WhisperFactory? factory;
        private string? loadedModel;

        private static string ModelPath(string model) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oblerio", "models", "ggml-" + model + ".bin");

        public static bool IsDownloaded(string model) => File.Exists(ModelPath(model));

        public static async Task Download(string model, IProgress<double>? progress, CancellationToken cancel)
        {
            var path = ModelPath(model);
            if (File.Exists(path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Any model name other than "small.en" downloads the base English model.
            var type = model == "small.en" ? GgmlType.SmallEn : GgmlType.BaseEn;
            // Rough byte counts used only to scale progress, which is capped at 0.99 so it reaches
            // 1 only after the file is in place.
            var expected = model == "small.en" ? 487_000_000d : 148_000_000d;
            // Writing to a .part file and moving it at the end means IsDownloaded is true only for
            // a complete file. An interrupted download leaves a .part that File.Create overwrites
            // next time.
            var partial = path + ".part";
            await using var source = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(type, QuantizationType.NoQuantization, cancel);
            await using (var file = File.Create(partial))
            {
                var buffer = new byte[1 << 16];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                    total += read;
                    progress?.Report(Math.Min(0.99, total / expected));
                }
            }
            File.Move(partial, path, overwrite: true);
            progress?.Report(1);
        }

        /// <summary>Empty or too-short audio is nothing to type, not an error.</summary>
        public async Task<string> Transcribe(float[] samples, string model, IReadOnlyList<string> dictionary)
        {
            // Inputs under 4000 samples return an empty string without loading any model.
            if (samples.Length < 4000) return "";
            // The factory is built again only when the model changes or failed to load, so repeated
            // calls reuse the loaded model.
            if (factory == null || loadedModel != model)
            {
                factory?.Dispose();
                // Cleared first so that if loading throws, the next call tries again instead of
                // reusing the old factory.
                loadedModel = null;
                factory = WhisperFactory.FromPath(ModelPath(model));
            }
            // Dictated names and terms go in as the prompt, which whisper biases toward.
            var builder = factory.CreateBuilder().WithLanguage("en");
            loadedModel = model;
            // Only the first 100 dictionary entries go into the prompt, joined with commas.
            if (dictionary.Count > 0) builder = builder.WithPrompt(string.Join(", ", dictionary.Take(100)));
            await using var processor = builder.Build();
            var text = new StringBuilder();
            await foreach (var segment in processor.ProcessAsync(samples))
                text.Append(segment.Text);
            // Segment texts are concatenated in order and the whole result is trimmed.
            return text.ToString().Trim();
        }

        public void Dispose() => factory?.Dispose();
    }
}
