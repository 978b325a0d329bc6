/*
 * Joins two peers, alice and bob, to the "/consultation" conference and, separately, pushes one
 * synthetic camera frame through a local video chain into an ImageView. Each peer answers every
 * remote client with a new Connection, and every Connected state counts down a shared two-count
 * event. The main thread polls the sink for a bitmap, prints its size, stops the camera and waits
 * for the connections.
 */
using System;
using System.Threading;
using Android.Content;
using Android.Hardware;
using Android.OS;
using Android.Widget;
using FM.WebSync;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.Android;
using VALMEBEX.IceLink.WebSync4;
using VALMEBEX.IceLink.Yuv;

namespace IceLink.Example
{
    /// <summary>
    /// Two peers join one conference on the in-process WebSync server; one peer's camera goes through
    /// ImageConverter, VP8 encoding and decoding and ImageConverter into an ImageViewSink.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Signalling: each peer makes its connection to the other in OnRemoteClient.
            var connected = new CountdownEvent(2);
            // Each iteration captures its own name, so every callback prints the peer it belongs
            // to.
            foreach (var name in new[] { "alice", "bob" })
            {
                new Client("http://localhost/websync.ashx").JoinConference(new JoinConferenceArgs("/consultation")
                {
                    OnSuccess = (e) => Console.WriteLine(name + " joined " + e.ConferenceChannel),
                    OnRemoteClient = (remote) =>
                    {
                        var connection = new Connection();
                        connection.OnStateChange += (c) =>
                        {
                            Console.WriteLine(name + "'s connection to " + remote.InstanceId + ": " + c.State);
                            if (c.State == ConnectionState.Connected)
                            {
                                connected.Signal();
                            }
                        };
                        return connection;
                    }
                });
            }

            // Media: the camera's NV21 frames to I420, VP8 and back, then ARGB into the ImageView.
            var context = new Context();
            context.GrantPermission(Android.Manifest.Permission.Camera);
            var preview = new CameraPreview(context, LayoutScale.Contain);
            new Handler(Looper.MainLooper).Post(() =>
            {
                var root = new FrameLayout(context);
                root.AddView(preview.View);
                root.Layout(0, 0, 480, 640);
            });
            var camera = new CameraSource(preview, new VideoConfig(640, 480, 30));
            var toI420 = new ImageConverter(camera, VideoFormat.I420);
            var encoder = new VALMEBEX.IceLink.Vp8.Encoder(toI420);
            var decoder = new VALMEBEX.IceLink.Vp8.Decoder(encoder);
            var toArgb = new ImageConverter(decoder, VideoFormat.Argb);
            var sink = new ImageViewSink(context, toArgb);
            camera.Start().Then((o) =>
            {
                // 640x480 NV21 takes 12 bits per pixel: 307200 luma bytes, then 153600 interleaved
                // chroma bytes, 460800 in all.
                var frame = new byte[640 * 480 * 3 / 2];
                for (var i = 0; i < frame.Length; i++)
                {
                    // Luma is a horizontal ramp, from 30 at column 0 to 229 at column 639
                    // (639*200/640 = 199, plus 30); the chroma bytes alternate between 128 and
                    // 168.
                    frame[i] = (byte)(i < 640 * 480 ? (i % 640) * 200 / 640 + 30 : 128 + (i % 2) * 40);
                }
                var id = int.Parse(camera.Input.Id);
                // The camera takes a frame only while it is open, previewing on a texture and
                // holding a callback, so delivery is retried for up to five seconds.
                SpinWait.SpinUntil(() => Camera.DeliverPreviewFrame(id, frame), 5000);
            });
            // A bitmap appears only after a frame has passed through the whole chain; if none
            // arrives within five seconds, "nothing" is printed.
            SpinWait.SpinUntil(() => sink.View.Bitmap != null, 5000);
            var bitmap = sink.View.Bitmap;
            Console.WriteLine("ImageView shows " + (bitmap == null ? "nothing" : bitmap.Width + "x" + bitmap.Height));
            camera.Stop();
            // Waits at most five seconds for both connections to reach Connected; the result is
            // not checked.
            connected.Wait(5000);
        }
    }
}
