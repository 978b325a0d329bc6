/*
 * Exercises the Android display and logging pieces: ImageViewSink, ImageUtility's bitmap
 * conversion, OpenGLSink's texture upload, LayoutManager's placement, the Android log provider and
 * TextViewLogProvider. View work is run on the main looper through OnMain, which blocks until the
 * action finishes. Drain flushes whatever the code under test has posted there, so the assertions
 * can read the settled view state. Frame sinks and the layout manager are driven from the test
 * thread, and their results are read only after a Drain or a timed spin.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.Android;
using Xunit;
using AndroidLayoutManager = VALMEBEX.IceLink.Android.LayoutManager;
using AndroidLogProvider = VALMEBEX.IceLink.Android.LogProvider;
using IceLog = VALMEBEX.IceLink.Log;

namespace IceLink.Tests
{
    /// <summary>
    /// xUnit runs test classes that share a named collection one after another, never in parallel.
    /// </summary>
    [Collection("Android device")]
    public class AndroidRenderTests
    {
        /// <summary>
        /// Posts the action to the main looper and blocks up to 5 s for it to finish. An exception
        /// thrown there is carried back through the TaskCompletionSource and surfaces from Wait as
        /// an AggregateException.
        /// </summary>
        private static void OnMain(Action action)
        {
            var done = new TaskCompletionSource();
            new Handler(Looper.MainLooper).Post(() =>
            {
                try
                {
                    action();
                    done.SetResult();
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            Assert.True(done.Task.Wait(5000));
        }

        // Runs what is posted now and what that posts in turn.
        private static void Drain()
        {
            // The looper runs messages in order: the first empty post completes after everything
            // queued before it, and the second after anything those messages queued in turn.
            OnMain(() => { });
            OnMain(() => { });
        }

        /// <summary>
        /// Builds an opaque pixel where R = 40x mod 256, G = 60y mod 256 and B = 25(x+y) mod 256.
        /// For x=2, y=1 that is 0xFF503C4B. The unchecked cast is needed because 0xFF000000 exceeds
        /// int.MaxValue.
        /// </summary>
        private static int Argb(int x, int y) => unchecked((int)0xFF000000) | (x * 40 % 256) << 16 | (y * 60 % 256) << 8 | (x + y) * 25 % 256;

        // ARGB buffers (bytes R, G, B, A) become the ImageView's bitmap, with the sink's scale type and mirror.
        [Fact]
        public void ImageViewSinkShowsArgbBuffersWithScaleAndMirror()
        {
            const int width = 6, height = 4;
            // On a little-endian machine, GetBytes yields B, G, R, A. Taking three bytes and
            // reversing them gives R, G, B, and appending 255 adds the alpha byte.
            var bytes = Enumerable.Range(0, width * height).SelectMany((i) => BitConverter.GetBytes(Argb(i % width, i / width)).Take(3).Reverse().Append((byte)255)).ToArray();
            var sink = new ImageViewSink(new Context());
            var frame = new VideoFrame(new VideoBuffer(width, height, DataBuffer.Wrap(bytes), VideoFormat.Argb));

            sink.ProcessFrame(frame);
            // The assertions rely on the sink's view update having run on the main looper.
            Drain();
            var bitmap = sink.View.Bitmap;
            Assert.Equal((width, height), (bitmap.Width, bitmap.Height));
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // GetPixel returns a packed ARGB int, so it compares directly with Argb.
                    Assert.Equal(Argb(x, y), bitmap.GetPixel(x, y));
                }
            }
            Assert.Same(ImageView.ScaleType.FitCenter, sink.View.GetScaleType());
            // A ScaleX of 1 means the view is not mirrored; mirroring is shown as -1.
            Assert.Equal(1, sink.View.ScaleX);

            // The new scale and mirror settings are checked only after the next frame is
            // processed.
            sink.ViewScale = LayoutScale.Crop;
            sink.ViewMirror = true;
            sink.ProcessFrame(frame);
            Drain();
            Assert.Same(ImageView.ScaleType.CenterCrop, sink.View.GetScaleType());
            Assert.Equal(-1, sink.View.ScaleX);

            sink.ViewScale = LayoutScale.Letterbox;
            sink.ViewMirror = false;
            sink.ProcessFrame(frame);
            Drain();
            Assert.Same(ImageView.ScaleType.FitCenter, sink.View.GetScaleType());
            Assert.Equal(1, sink.View.ScaleX);
        }

        // Bitmap -> VideoBuffer (Android's ARGB_8888 memory) -> Bitmap keeps every pixel; other configs are refused.
        [Fact]
        public void ImageUtilityRoundTripsArgb8888Bitmaps()
        {
            const int width = 5, height = 3;
            // Masking with 0x7FFFFFFF and then OR-ing (17i mod 256) into the top byte gives alpha
            // values of 0x7F or 0xFF. For i=1 the color is 0x7F280019.
            var colors = Enumerable.Range(0, width * height).Select((i) => Argb(i % width, i / width) & 0x7FFFFFFF | (i * 17 % 256) << 24).ToArray();
            var bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            bitmap.SetPixels(colors, 0, width, 0, 0, width, height);

            var buffer = ImageUtility.BitmapToBuffer(bitmap);
            Assert.Equal(VideoFormat.ArgbName, buffer.Format.Name);
            Assert.Equal((width, height), (buffer.Width, buffer.Height));
            var data = buffer.DataBuffer;
            // Bytes 4 to 7 hold pixel 1 in R, G, B, A order; for colors[1] that is 0x28, 0x00,
            // 0x19, 0x7F.
            Assert.Equal(new[] { (byte)(colors[1] >> 16), (byte)(colors[1] >> 8), (byte)colors[1], (byte)(colors[1] >> 24) }, data.Data.Skip(data.Index + 4).Take(4));

            var back = ImageUtility.BufferToBitmap(buffer);
            Assert.Equal((width, height), (back.Width, back.Height));
            Assert.Equal(colors, Enumerable.Range(0, width * height).Select((i) => back.GetPixel(i % width, i / width)));

            // xUnit's Throws requires exactly Exception, not a subtype.
            Assert.Throws<Exception>(() => ImageUtility.BitmapToBuffer(Bitmap.CreateBitmap(width, height, Bitmap.Config.Rgb565)));
            Assert.Throws<Exception>(() => ImageUtility.BufferToBitmap(Helpers.MakeI420(4, 4, 0)));
        }

        // I420 frames through an OpenGLSink reach the three textures, Y at the frame's size and U, V at half; the
        // view is placed by Contain in its laid-out container and follows a new frame size.
        [Fact]
        public void OpenGLSinkUploadsYuvPlanesToTextures()
        {
            var sink = new OpenGLSink(new Context());
            OnMain(() => sink.View.Layout(0, 0, 640, 480));
            // The sink's view is a container whose first child is the GL view it positions.
            var view = (OpenGLView)sink.View.GetChildAt(0);

            var first = Helpers.MakeI420(320, 240, 1);
            sink.ProcessFrame(new VideoFrame(first));
            AssertDrawn(view, first, 1);
            // A 4:3 frame in a 4:3 container fills it completely.
            Assert.Equal((0, 0, 640, 480), view.Gl.Viewport);

            var second = Helpers.MakeI420(240, 240, 2);
            sink.ProcessFrame(new VideoFrame(second));
            AssertDrawn(view, second, 2);
            var lp = (FrameLayout.LayoutParams)view.LayoutParameters;
            // Contain fits the square 240x240 frame to 480x480 and centers it: (640 − 480) / 2 =
            // 80 on the left, 0 on top.
            Assert.Equal((80, 0, 480, 480), (lp.LeftMargin, lp.TopMargin, lp.Width, lp.Height));
            // The GL viewport follows the new view size asynchronously, so this spins until it
            // does.
            Assert.True(SpinWait.SpinUntil(() => view.Gl.Viewport == (0, 0, 480, 480), 5000));
        }

        private static void AssertDrawn(OpenGLView view, VideoBuffer buffer, int draws)
        {
            // Waits until the given number of draws have happened. The event queued next runs
            // after work queued before it, so LastDraw is settled when it is read.
            Assert.True(SpinWait.SpinUntil(() => view.Gl.DrawCount >= draws, 5000));
            var idle = new ManualResetEventSlim();
            view.QueueEvent(idle.Set);
            Assert.True(idle.Wait(5000));
            var textures = view.Gl.LastDraw;
            for (int plane = 0; plane < 3; plane++)
            {
                // Chroma planes are half size by integer division; all sizes used here are even.
                int w = plane == 0 ? buffer.Width : buffer.Width / 2, h = plane == 0 ? buffer.Height : buffer.Height / 2;
                // ToPlanar yields one buffer per plane, and each texture must hold the first w·h
                // bytes from that buffer's Index.
                var expected = buffer.ToPlanar().DataBuffers[plane];
                Assert.Equal((w, h), (textures[plane].Width, textures[plane].Height));
                Assert.Equal(expected.Data.Skip(expected.Index).Take(w * h), textures[plane].Pixels);
            }
        }

        // The local and two remote views are placed at the preset's frames, and again at a new container size.
        [Fact]
        public void LayoutManagerPlacesViewsAndFollowsContainerSize()
        {
            var context = new Context();
            var container = new FrameLayout(context);
            View local = new View(context), a = new View(context), b = new View(context);
            AndroidLayoutManager manager = null;
            // The manager is constructed on the main thread because it adds its own layout to the
            // container.
            OnMain(() => manager = new AndroidLayoutManager(container));
            manager.SetLocalView(local);
            manager.AddRemoteView("a", a);
            manager.AddRemoteView("b", b);
            OnMain(() => container.Layout(0, 0, 640, 480));
            Drain();
            // The local preview is 160x120 inset 10 px from the bottom-right: 640 − 160 − 10 = 470
            // and 480 − 120 − 10 = 350. The two remote views split the width.
            AssertFrame(local, 470, 350, 160, 120);
            AssertFrame(a, 0, 0, 320, 480);
            AssertFrame(b, 320, 0, 320, 480);
            var inner = (ViewGroup)container.GetChildAt(0);
            // The local view is the inner layout's last child, so it draws over the remote views.
            Assert.Same(local, inner.GetChildAt(inner.ChildCount - 1));

            OnMain(() => container.Layout(0, 0, 480, 640));
            Drain();
            // In portrait the preview turns to 120x160, and the same 10 px inset gives 480 − 120 −
            // 10 = 350 and 640 − 160 − 10 = 470.
            AssertFrame(local, 350, 470, 120, 160);
            AssertFrame(a, 0, 0, 240, 640);
            AssertFrame(b, 240, 0, 240, 640);

            manager.RemoveRemoteView("a");
            Drain();
            Assert.Equal(new[] { "b" }, manager.GetRemoteViewIds());
            // Removing a view also takes it out of the inner layout, which leaves the local view
            // and b.
            Assert.Equal(2, inner.ChildCount);
            AssertFrame(b, 0, 0, 480, 640);
        }

        // In Remote mode the remote views are brought in front of the local view; with no remote view the local one fills.
        [Fact]
        public void LayoutManagerRemoteModeAndLoneLocalView()
        {
            var context = new Context();
            var container = new FrameLayout(context);
            View local = new View(context), remote = new View(context);
            AndroidLayoutManager manager = null;
            OnMain(() => manager = new AndroidLayoutManager(container, new LayoutPreset { Mode = LayoutMode.Remote }));
            OnMain(() => container.Layout(0, 0, 300, 200));
            manager.AddRemoteView("r", remote);
            manager.SetLocalView(local);
            Drain();
            var inner = (ViewGroup)container.GetChildAt(0);
            // In Remote mode the remote view is the last child, drawn on top and filling the
            // 300x200 container.
            Assert.Same(remote, inner.GetChildAt(inner.ChildCount - 1));
            AssertFrame(remote, 0, 0, 300, 200);

            manager.RemoveRemoteView("r");
            Drain();
            Assert.Equal(1, inner.ChildCount);
            AssertFrame(local, 0, 0, 300, 200);
        }

        /// <summary>
        /// Checks the drawn position (GetX and GetY include translation), the requested size, and
        /// the laid-out size, so a view must have been laid out again after its parameters changed.
        /// </summary>
        private static void AssertFrame(View view, int x, int y, int width, int height)
        {
            Assert.Equal((x, y), ((int)view.GetX(), (int)view.GetY()));
            Assert.Equal((width, height), (view.LayoutParameters.Width, view.LayoutParameters.Height));
            Assert.Equal((width, height), (view.Width, view.Height));
        }

        // Each level reaches the Android log at its priority under the log's tag; long messages go line by line.
        [Fact]
        public void LogProviderWritesEventsAtTheirPriority()
        {
            // A fresh id picks out this run's entries from the recorded log, which may hold other
            // tests' messages.
            var id = Guid.NewGuid().ToString("N");
            // Each line is 938 characters: "longN ", 32 hex digits, and 900 x's.
            var lines = Enumerable.Range(0, 3).Select((i) => "long" + i + " " + id + new string('x', 900)).ToArray();
            // Trace lets every level through. The parameterless provider below drops Info but
            // passes Warn.
            var provider = new AndroidLogProvider(LogLevel.Trace);
            IceLog.RegisterProvider(provider);
            try
            {
                IceLog.Verbose("trace " + id);
                IceLog.Debug("debug " + id);
                IceLog.Info("info " + id);
                IceLog.Warn("warn " + id);
                IceLog.Error("error " + id, new InvalidOperationException());
                // Fatal is written directly and lands at Error priority, alongside Error.
                provider.Log(new LogEvent(LogLevel.Fatal, IceLog.Tag, "fatal " + id, null));
                IceLog.Info("short\r\nkept " + id);
                // Joined, this is about 2.8K characters and must reach the log as three entries,
                // while the short two-line message above stays as one.
                IceLog.Warn(string.Join("\r\n", lines));
            }
            finally
            {
                IceLog.UnregisterProvider(provider);
            }
            string[] Mine(LogPriority priority) => Android.Util.Log.Logged(priority, IceLog.Tag).Where((m) => m.Contains(id)).ToArray();
            Assert.EndsWith(" trace " + id, Assert.Single(Mine(LogPriority.Verbose)));
            Assert.EndsWith(" debug " + id, Assert.Single(Mine(LogPriority.Debug)));
            // Each entry carries a prefix up to its first space, which is stripped before the
            // message text is compared.
            Assert.Equal(new[] { "info " + id, "short\r\nkept " + id }, Mine(LogPriority.Info).Select((m) => m.Substring(m.IndexOf(' ') + 1)));
            Assert.Equal(new[] { "warn " + id }.Concat(lines), Mine(LogPriority.Warn).Select((m) => m.Substring(m.IndexOf(' ') + 1)));
            Assert.Equal(new[] { "error " + id, "fatal " + id }, Mine(LogPriority.Error).Select((m) => m.Substring(m.IndexOf(' ') + 1)));

            var warnOnly = new AndroidLogProvider();
            IceLog.RegisterProvider(warnOnly);
            IceLog.Info("dropped " + id);
            IceLog.Warn("passed " + id);
            IceLog.UnregisterProvider(warnOnly);
            Assert.DoesNotContain(Mine(LogPriority.Info), (m) => m.Contains("dropped"));
            Assert.Contains(Mine(LogPriority.Warn), (m) => m.EndsWith("passed " + id));
        }

        // Each event becomes a line of the TextView, which scrolls so that its last line shows.
        [Fact]
        public void TextViewLogProviderAppendsLinesAndScrolls()
        {
            var activity = new Activity();
            TextView text = null;
            OnMain(() => (text = new TextView(activity)).Layout(0, 0, 200, 100));
            var provider = new TextViewLogProvider(activity, text);
            provider.Log(new LogEvent(LogLevel.Info, "tag", "first", null));
            provider.Log(new LogEvent(LogLevel.Trace, "tag", "second", null));
            Drain();
            // Every line ends with '\n', so two events split into three parts, the last one empty.
            var lines = text.Text.Split('\n');
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("[tag] INFO first", lines[0]);
            Assert.EndsWith("[tag] TRACE second", lines[1]);
            // The two lines fit in the 100 px view, so it does not scroll yet.
            Assert.Equal(0, text.ScrollY);

            for (int i = 0; i < 5; i++)
            {
                provider.Log(new LogEvent(LogLevel.Warn, "tag", "more " + i, null));
            }
            Drain();
            // Seven events plus the empty line after the trailing newline make 8 lines.
            Assert.Equal(8, text.LineCount);
            Assert.Equal(8 * text.LineHeight - 100, text.ScrollY);
        }
    }
}
