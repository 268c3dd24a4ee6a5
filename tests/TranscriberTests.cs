/*
 * Checks local transcription with a hand-built zero-weight whisper model, and checks settings
 * loading. The constructor points XDG_DATA_HOME at a new temp folder, which on Linux moves
 * LocalApplicationData and therefore AppSettings.Folder. xUnit creates a class instance per test,
 * so each test gets its own empty folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Oblerio.Tests;

/// <summary>
/// Points LocalApplicationData at a temp folder, where the test writes a whisper model of its own:
/// the real models come from a hub that this machine cannot reach.
/// </summary>
public sealed class TranscriberTests
{
    private readonly string data = Directory.CreateTempSubdirectory("oblerio-").FullName;

    /// <summary>
    /// AppSettings.Folder is recomputed on each access, so setting the variable here redirects
    /// every later read of models and settings.
    /// </summary>
    public TranscriberTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);

    [Fact]
    public async Task Transcribes_audio_with_a_local_model_and_skips_short_audio()
    {
        using var transcriber = new Transcriber();
        // Too short to be speech: nothing is loaded, so the missing model is no error.
        Assert.Equal("", await transcriber.Transcribe(new float[3999], "missing", []));

        WriteZeroModel(Path.Combine(AppSettings.Folder, "models", "ggml-test.bin"));
        // The test relies on the name "test" resolving to models/ggml-test.bin under the settings
        // folder.
        Assert.True(Transcriber.IsDownloaded("test"));
        // This is a 2-second 440 Hz sine at 16 kHz sampling: 32000 samples with amplitude 0.5.
        // Zero weights only need to yield some non-empty text.
        var tone = Enumerable.Range(0, 32000).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 16000)).ToArray();
        Assert.NotEmpty(await transcriber.Transcribe(tone, "test", ["Kubernetes", "Aoife"]));

        // A model that fails to load leaves the previous one usable, and loads once its file is there.
        await Assert.ThrowsAnyAsync<Exception>(() => transcriber.Transcribe(tone, "later", []));
        Assert.NotEmpty(await transcriber.Transcribe(tone, "test", []));
        // The failed load is retried on the next call instead of being remembered, so writing the
        // file lets the same name load.
        await Assert.ThrowsAnyAsync<Exception>(() => transcriber.Transcribe(tone, "later", []));
        WriteZeroModel(Path.Combine(AppSettings.Folder, "models", "ggml-later.bin"));
        Assert.NotEmpty(await transcriber.Transcribe(tone, "later", []));
    }

    [Fact]
    public void Settings_load_from_the_folder_and_keep_defaults_without_a_file()
    {
        // The fresh temp folder has no settings.json, so Load falls back to the defaults.
        Assert.False(AppSettings.Load().PrivateMode);
        Directory.CreateDirectory(AppSettings.Folder);
        // The camelCase key binds because Load uses the web serializer defaults, which match names
        // case-insensitively.
        File.WriteAllText(Path.Combine(AppSettings.Folder, "settings.json"), """{"privateMode": true}""");
        Assert.True(AppSettings.Load().PrivateMode);
    }

    /// <summary>A whisper.cpp ggml model with the smallest shapes it accepts and every weight zero.</summary>
    private static void WriteZeroModel(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new BinaryWriter(File.Create(path));
        // The header value comes first, followed by eleven hyperparameters.
        w.Write(0x67676d6c);
        foreach (var h in new[] { 51864, 1500, 64, 1, 1, 448, 64, 1, 1, 80, 1 }) w.Write(h);
        // Two counts are followed by that many 4-byte zero values: 80 × 201 × 4 = 64,320 bytes.
        w.Write(80); w.Write(201); w.Write(new byte[80 * 201 * 4]);
        w.Write(95);
        // The 95 vocabulary entries are the printable ASCII characters from space to tilde, each
        // written as a length of 1 and its byte.
        for (var c = ' '; c <= '~'; c++) { w.Write(1); w.Write((byte)c); }

        void Tensor(string name, bool f16, params int[] dims)
        {
            // Each tensor is written as its dimension count, name length and type flag (1 for
            // 2-byte, 0 for 4-byte values), then the dimensions, the name, and zeros sized as the
            // product of the dimensions times the value size. For example, 64 × 64 at 2 bytes
            // gives 8,192 bytes.
            w.Write(dims.Length); w.Write(name.Length); w.Write(f16 ? 1 : 0);
            foreach (var d in dims) w.Write(d);
            w.Write(Encoding.ASCII.GetBytes(name));
            w.Write(new byte[dims.Aggregate(f16 ? 2 : 4, (size, d) => size * d)]);
        }
        void Norm(string name) { Tensor(name + ".weight", false, 64); Tensor(name + ".bias", false, 64); }
        void Attention(string name)
        {
            foreach (var part in new[] { "query", "key", "value", "out" })
            {
                Tensor($"{name}.{part}.weight", true, 64, 64);
                // The key projection gets a weight but no bias.
                if (part != "key") Tensor($"{name}.{part}.bias", false, 64);
            }
        }
        // A block writes a norm, a 64→256→64 MLP, self-attention, and for the decoder also
        // cross-attention with its own norm.
        void Block(string name, bool cross)
        {
            Norm(name + ".mlp_ln");
            Tensor(name + ".mlp.0.weight", true, 64, 256); Tensor(name + ".mlp.0.bias", false, 256);
            Tensor(name + ".mlp.2.weight", true, 256, 64); Tensor(name + ".mlp.2.bias", false, 64);
            Norm(name + ".attn_ln"); Attention(name + ".attn");
            if (cross) { Norm(name + ".cross_attn_ln"); Attention(name + ".cross_attn"); }
        }

        Tensor("encoder.positional_embedding", false, 64, 1500);
        Tensor("encoder.conv1.weight", true, 3, 80, 64); Tensor("encoder.conv1.bias", false, 1, 64);
        Tensor("encoder.conv2.weight", true, 3, 64, 64); Tensor("encoder.conv2.bias", false, 1, 64);
        Norm("encoder.ln_post");
        Block("encoder.blocks.0", cross: false);
        Tensor("decoder.positional_embedding", false, 64, 448);
        Tensor("decoder.token_embedding.weight", true, 64, 51864);
        Norm("decoder.ln");
        Block("decoder.blocks.0", cross: true);
    }
}
