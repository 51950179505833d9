using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using NorbeTo.Pipes.Enums;
using NorbeTo.Pipes.Services;
using NorbeTo.Services.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;

namespace NorbeTo.Tests;

/// <summary>
/// App jobs whose logic runs without WPF: a second launch's hand-over to the running app, and the
/// PDF export's title page.
/// </summary>
public class AppJobsTests
{
    [ModuleInitializer]
    internal static void KeepPipesToThisRun() =>
        // Named pipes are sockets in the temp folder here, and the app's pipe name is fixed: a temp
        // folder of this run's own keeps its pipes apart from other test runs.
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("norbeto-run").FullName);

    /// <summary>
    /// Takes one hand-over as the running app's pipe service reads it: an operation byte, then an
    /// Int32 length and that many UTF-8 bytes, and nothing after.
    /// </summary>
    private static async Task<(OperationType Operation, string Value)> HandOver(Action send)
    {
        using var app = new NamedPipeServerStream(ExternalApiNamedPipeService.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var sent = Task.Run(send);
        await app.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        using var reader = new BinaryReader(app, Encoding.UTF8);
        var operation = (OperationType)reader.ReadByte();
        var value = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
        await sent;
        Assert.Equal(-1, app.ReadByte());
        return (operation, value);
    }

    [Fact]
    public async Task SecondLaunch_HandsItsFileAndItsLinkToTheRunningApp()
    {
        Assert.Equal((OperationType.OpenProjectFile, "/home/ana/Villa ž.vm"), await HandOver(() => ExternalApiNamedPipeClient.SendOpenFile("/home/ana/Villa ž.vm")));
        Assert.Equal((OperationType.ProtocolActivation, "ralrovel://open?id=7"), await HandOver(() => ExternalApiNamedPipeClient.SendProtocolActivation("ralrovel://open?id=7")));
    }

    [Fact]
    public void PdfTitlePage_IsAnA4PageWithTheTitleSubtitleAndAuthor()
    {
        using var document = new PdfDocument();
        new PdfGenerationService(NullLogger<PdfGenerationService>.Instance).CreateTitlePage(document, "Villa Ruska", "Dusk study", "Ana Novak");
        using var saved = new MemoryStream();
        document.Save(saved, closeStream: false);

        var page = PdfReader.Open(new MemoryStream(saved.ToArray()), PdfDocumentOpenMode.Import).Pages[0];
        var words = ContentReader.ReadContent(page).OfType<COperator>()
            .Where(op => op.OpCode.OpCodeName == OpCodeName.Tj)
            .Select(op => ((CString)op.Operands[0]).Value);

        Assert.Equal((595, 842), ((int)page.Width.Point, (int)page.Height.Point));
        Assert.Equal(["Villa", "Ruska", "Dusk", "study", "Ana", "Novak"], words);
    }
}
