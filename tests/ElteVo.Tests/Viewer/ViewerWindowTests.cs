using System.Buffers.Binary;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElteVo.UI.Controls;
using ElteVo.UI.Views;
using ElteVo.Utils;
using FendeNor.Engine.Encoding;
using FendeNor.Engine.Network;
using FendeNor.Engine.Services;
using Xunit;
using Ack = FendeNor.Engine.Network.FileTransferProtocol.AckStatus;

namespace ElteVo.Tests.Viewer;

public class ViewerWindowTests
{
    private static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ViewerWindowTests).Assembly);

    /// <summary>A host transport and a connected viewer service on loopback; viewer messages land in the inbox.</summary>
    private sealed class Link : IDisposable
    {
        public required WebRtcTransport Host;
        public required StreamViewerService Viewer;
        public required Channel<byte[]> Inbox;

        public static async Task<Link> OpenAsync()
        {
            var host = new WebRtcTransport(true, null);
            var viewer = new WebRtcTransport(false, null);
            host.EnableVideoTrack(true, 30, new[] { VideoCodec.H264 });
            viewer.EnableVideoTrack(false, 60, new[] { VideoCodec.H264 });
            var inbox = Channel.CreateUnbounded<byte[]>();
            var up = new TaskCompletionSource();
            host.Connected += () => up.TrySetResult();
            host.MessageReceived += m => inbox.Writer.TryWrite(m);
            host.IceCandidateGenerated += (c, mid, line) => viewer.AddIceCandidate(c, mid, line);
            await host.InitializeAsync();
            host.AcceptAnswer(await viewer.AcceptOfferAsync(await host.CreateOfferAsync()));
            await up.Task.WaitAsync(TimeSpan.FromSeconds(10));
            var svc = await StreamViewerService.CreateWebRtcAsync(viewer, CancellationToken.None);
            await svc.ConnectAsync(CancellationToken.None);
            return new Link { Host = host, Viewer = svc, Inbox = inbox };
        }

        /// <summary>Next viewer message of one type (others are skipped), pumping the UI thread meanwhile.</summary>
        public async Task<byte[]> NextAsync(byte type)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < until)
            {
                while (Inbox.Reader.TryRead(out var m)) if (m[0] == type) return m;
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(5);
            }
            throw new TimeoutException($"no message {type} from the viewer");
        }

        public void Dispose()
        {
            Viewer.Dispose();
            Host.Dispose();
        }
    }

    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 1000 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Assert.True(done());
    }

    private static (ViewerWindow Win, Link Link) Open(Link link)
    {
        var win = new ViewerWindow("host_user") { Width = 1000, Height = 500 };
        win.Show();
        win.AttachViewerService(link.Viewer, link.Viewer.Viewer);
        Dispatcher.UIThread.RunJobs();
        return (win, link);
    }

    [Fact]
    public async Task Decoded_frame_reaches_the_bitmap_and_pointer_is_sent_in_video_space_past_the_letterbox()
    {
        using var link = await Link.OpenAsync();
        Assert.True(await Session.Dispatch(async () =>
        {
            var (win, _) = Open(link);

            // One 64x36 frame through the software encoder, the carrier and the viewer's decoder.
            var bgra = new byte[64 * 36 * 4];
            for (int i = 0; i < bgra.Length; i += 4) { bgra[i] = (byte)(i / 4 % 64 * 4); bgra[i + 1] = 40; bgra[i + 2] = 200; bgra[i + 3] = 255; }
            using var encoder = VideoEncoderFactory.Create(64, 36, 1_000_000, 30, false, VideoCodec.H264, EncoderPreference.Auto, true);
            using (var captured = new CapturedFrame(64, 36, 64 * 4, bgra, bgra.Length, 1))
                Assert.True(encoder.TryEnqueueFrame(captured));
            Assert.True(link.Host.SendVideo(await encoder.EncodedFramesChannel.ReadAsync()));

            var image = win.GetVisualDescendants().OfType<Image>().First();
            await Until(() => image.Source is Avalonia.Media.Imaging.WriteableBitmap);
            var bmp = (Avalonia.Media.Imaging.WriteableBitmap)image.Source!;
            // Headless drawing keeps no pixels, so the decoded size on the bitmap is what is checked.
            Assert.Equal(new PixelSize(64, 36), bmp.PixelSize);
            // 1000x500 window, 16:9 picture: 888.9 x 500 with 55.6 px bars left and right.
            win.MouseMove(new Point(20, 250));          // on the bar: nothing is sent
            win.MouseMove(new Point(55.56 + 0.25 * 888.89, 0.5 * 500));
            var move = await link.NextAsync(10);
            Assert.Equal(0.25f, BinaryPrimitives.ReadSingleLittleEndian(move.AsSpan(1)), 2);
            Assert.Equal(0.5f, BinaryPrimitives.ReadSingleLittleEndian(move.AsSpan(5)), 2);

            win.MouseDown(new Point(55.56 + 888.89 - 1, 499), MouseButton.Right);
            var press = await link.NextAsync(11);
            Assert.Equal((1, 1), ((int)press[1], (int)press[2]));              // right button, down
            Assert.Equal(1f, BinaryPrimitives.ReadSingleLittleEndian(press.AsSpan(3)), 2);
            win.MouseUp(new Point(55.56 + 888.89 - 1, 499), MouseButton.Right);
            var release = await link.NextAsync(11);
            Assert.Equal((1, 0), ((int)release[1], (int)release[2]));

            win.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
            var key = await link.NextAsync(13);
            Assert.Equal((0x74, 1), (BinaryPrimitives.ReadUInt16LittleEndian(key.AsSpan(1)), (int)key[3]));
            win.Close();
            return true;
        }, CancellationToken.None));
    }

    [Fact]
    public async Task Annotate_mode_sends_the_wire_tool_values_and_draws_the_stroke_locally()
    {
        using var link = await Link.OpenAsync();
        Assert.True(await Session.Dispatch(async () =>
        {
            var (win, _) = Open(link);
            var annotateButton = win.GetVisualDescendants().OfType<Border>().First(b => ToolTip.GetTip(b) as string == "Annotate");
            var at = annotateButton.TranslatePoint(new Point(10, 10), win)!.Value;
            win.MouseDown(at, MouseButton.Left);
            win.MouseUp(at, MouseButton.Left);
            var mode = await link.NextAsync(AnnotationProtocol.ModePacket);
            Assert.Equal(1, mode[9]);

            // Default laser is the trail (wire 1); the toolbar's Dot kind is wire 2, the pencil 0.
            var toolbar = win.GetVisualDescendants().OfType<AnnotateToolbar>().Single();
            Assert.True(toolbar.IsVisible);
            var seen = new List<byte>();
            foreach (var pick in new AnnotationProtocol.Tool?[] { null, AnnotationProtocol.Tool.LaserDot, AnnotationProtocol.Tool.Pen })
            {
                if (pick is { } t) toolbar.Select(t);
                win.MouseDown(new Point(300, 200), MouseButton.Left);
                win.MouseMove(new Point(320, 210));
                win.MouseUp(new Point(320, 210), MouseButton.Left);
                var phases = new List<AnnotationProtocol.Phase>();
                for (int i = 0; i < 3; i++)
                {
                    var p = await link.NextAsync(AnnotationProtocol.StrokePacket);
                    Assert.True(AnnotationProtocol.TryReadStroke(p, p.Length, out var stroke));
                    phases.Add(stroke.Phase);
                    if (i == 0) seen.Add(p[13]);
                }
                Assert.Equal(new[] { AnnotationProtocol.Phase.Begin, AnnotationProtocol.Phase.Move, AnnotationProtocol.Phase.End }, phases);
            }
            Assert.Equal(new byte[] { 1, 2, 0 }, seen);
            // The host relays to the others only, so the pen stroke is on this viewer's canvas.
            Assert.False(win.GetVisualDescendants().OfType<AnnotationCanvas>().Single().IsEmpty);
            win.Close();
            return true;
        }, CancellationToken.None));
    }

    [Fact]
    public async Task Dropped_audio_file_reaches_the_hosts_drop_service_and_the_ack_comes_back()
    {
        var dir = Path.Combine(TestEnv.DataHome, "viewer-drop-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var wav = Path.Combine(dir, "Kick 01.wav");
        var wavBytes = new byte[FileTransferProtocol.ChunkSize + 500];
        "RIFF"u8.CopyTo(wavBytes);
        File.WriteAllBytes(wav, wavBytes);
        var txt = Path.Combine(dir, "notes.txt");
        File.WriteAllText(txt, "not audio");
        var dropFolder = Path.Combine(dir, "drops");

        using var link = await Link.OpenAsync();
        // Host side as FLStudioHostService joins it: assembler → AudioFileDropService → ACK on the link.
        var drop = new AudioFileDropService { DropFolder = dropFolder, AutoDropToFlStudio = _ => true };
        drop.DropCompleted += (_, id, status, msg) => link.Host.SendMessage(FileTransferProtocol.BuildAckPacket(id, status, msg));
        var assembler = new FileTransferProtocol.Assembler();

        var toasts = new List<string>();
        Action<ElteVo.UI.NotificationToastForm> onToast = t => toasts.Add(t.Title + "|" + t.Description);
        NotificationManager.NotificationRaised += onToast;
        try
        {
            Assert.True(await Session.Dispatch(async () =>
            {
                var (win, _) = Open(link);
                await win.SendDroppedFilesAsync(new[] { txt, wav });

                var offer = await link.NextAsync(80);
                Assert.True(FileTransferProtocol.TryReadOffer(offer, offer.Length, out var id, out var name, out var total));
                Assert.Equal(("Kick 01.wav", wavBytes.Length), (name, total));
                Assert.True(assembler.TryBegin(id, name, total, out _));
                for (int i = 0; i < 2; i++)
                {
                    var c = await link.NextAsync(81);
                    Assert.True(FileTransferProtocol.TryReadChunk(c, c.Length, out var cid, out var idx, out var data));
                    if (assembler.TryAddChunk(cid, idx, data, out var fileName, out var bytes))
                        drop.HandleIncoming("viewer1", cid, fileName, bytes);
                }
                await Until(() => toasts.Contains("File delivered|'Kick 01.wav' dropped into your DAW."));
                win.Close();
                return true;
            }, CancellationToken.None));
        }
        finally { NotificationManager.NotificationRaised -= onToast; }

        Assert.Contains("File not sent|'notes.txt' is not an audio or MIDI file.", toasts);   // never left the viewer
        var saved = Assert.Single(Directory.GetFiles(dropFolder));
        Assert.StartsWith("Kick 01_", Path.GetFileName(saved));
        Assert.Equal(wavBytes, File.ReadAllBytes(saved));
    }

    [Fact]
    public async Task After_a_reconnect_the_first_frame_clears_the_reconnecting_overlay()
    {
        using var first = await Link.OpenAsync();
        using var second = await Link.OpenAsync();
        Assert.True(await Session.Dispatch(async () =>
        {
            var (win, _) = Open(first);
            using var encoder = VideoEncoderFactory.Create(64, 36, 1_000_000, 30, false, VideoCodec.H264, EncoderPreference.Auto, true);
            async Task SendFrameAsync(Link l)
            {
                var bgra = new byte[64 * 36 * 4];
                using (var captured = new CapturedFrame(64, 36, 64 * 4, bgra, bgra.Length, 1))
                    Assert.True(encoder.TryEnqueueFrame(captured));
                Assert.True(l.Host.SendVideo(await encoder.EncodedFramesChannel.ReadAsync()));
            }
            var overlay = () => win.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Reconnecting..." && t.IsEffectivelyVisible);
            await SendFrameAsync(first);
            var image = win.GetVisualDescendants().OfType<Image>().First();
            await Until(() => image.Source is Avalonia.Media.Imaging.WriteableBitmap);

            first.Host.Dispose();                                   // the link drops: "Reconnecting..."
            await Until(() => overlay());
            win.AttachViewerService(second.Viewer, second.Viewer.Viewer);   // as the coordinator does on ViewerReady
            win.NotifyConnectionRestored();
            await SendFrameAsync(second);
            await Until(() => !overlay());
            win.Close();
            return true;
        }, CancellationToken.None));
    }
}
