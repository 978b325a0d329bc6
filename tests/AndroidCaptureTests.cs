/*
 * Exercises the IceLink Android camera, microphone, speaker and screen-capture classes through the
 * Android types they use, which here let a test push input (Camera.DeliverPreviewFrame,
 * AudioRecord.FeedMicrophone, Display.Show) and read output (AudioTrack.TakePlayed, AudioManager
 * flags). Each test builds a fresh Context holding only the permissions it needs. It waits on
 * IceLink futures through Wait and runs view work on the main looper through OnMain. Pattern
 * supplies recognisable, never-zero bytes, so raised or played data can be compared byte for byte
 * and told apart from silence.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Android.Bluetooth;
using Android.Content;
using Android.Hardware;
using Android.Media;
using Android.Media.Projection;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.Android;
using Xunit;
using Permission = Android.Manifest.Permission;

namespace IceLink.Tests
{
    /// <summary>
    /// The Android device of the stand-in is one phone shared by all its tests, so they run one at a time.
    /// </summary>
    [CollectionDefinition("Android device", DisableParallelization = true)]
    public class AndroidDeviceCollection
    {
    }

    [Collection("Android device")]
    public class AndroidCaptureTests
    {
        /// <summary>
        /// 8000 Hz, one channel; the audio tests read its PCM as 16-bit, so 16 bytes make a
        /// millisecond and a 20 ms frame is 320 bytes.
        /// </summary>
        private static readonly AudioConfig Narrowband = new AudioConfig(8000, 1);

        /// <summary>
        /// Grants exactly the listed permissions; called with none, it gives the context that the
        /// capture constructors refuse.
        /// </summary>
        private static Context NewContext(params string[] permissions)
        {
            var context = new Context();
            foreach (var permission in permissions)
            {
                context.GrantPermission(permission);
            }
            return context;
        }

        /// <summary>
        /// Tests set Rotation, Width and Height on this display, and the sources made with the same
        /// context read those values back from it.
        /// </summary>
        private static Display DisplayOf(Context context)
        {
            return context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>().DefaultDisplay;
        }

        /// <summary>
        /// The action runs on the main looper while the test thread waits up to 5 s; an exception
        /// is carried back and asserted null, because one thrown on the main thread would not fail
        /// the test. An empty action waits until work already queued on that looper has run.
        /// </summary>
        private static void OnMain(Action action)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            new Handler(Looper.MainLooper).Post(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                // Set after the catch as well, so a throwing action is reported by the null check
                // instead of as a timeout.
                done.Set();
            });
            Assert.True(done.Wait(5000));
            Assert.Null(error);
        }

        /// <summary>
        /// Both the success and the failure callback release the wait, so a rejected future fails
        /// on Assert.Null(future.Exception) rather than on the 5 s timeout.
        /// </summary>
        private static T Wait<T>(Future<T> future)
        {
            var done = new ManualResetEventSlim();
            future.Then((r) => done.Set(), (ex) => done.Set());
            Assert.True(done.Wait(5000));
            Assert.Null(future.Exception);
            return future.Result;
        }

        private static byte[] Pattern(int length, int seed)
        {
            // Each byte is 1 plus a value from 0 to 250, so it is never zero; seed 1 gives 2, 9,
            // 16, … and seed 2 gives 3, 10, 17, …, so two patterns of equal length differ.
            return Enumerable.Range(0, length).Select((i) => (byte)(1 + (i * 7 + seed) % 251)).ToArray();
        }

        // Front camera (sensor at 270) on a display turned 270 degrees: buffers must be turned 180 degrees;
        // back camera (sensor at 90) on a display turned 180: 270.
        [Theory]
        [InlineData(CameraFacing.Front, SurfaceOrientation.Rotation270, 180)]
        [InlineData(CameraFacing.Back, SurfaceOrientation.Rotation180, 270)]
        public void CameraSourceRaisesPreviewFramesAsNv21(CameraFacing facing, SurfaceOrientation rotation, int orientation)
        {
            var context = NewContext(Permission.Camera);
            DisplayOf(context).Rotation = rotation;
            // The preview view is attached and laid out at 480x640 on the main thread before the
            // source is made from it.
            var preview = new CameraPreview(context, LayoutScale.Contain);
            OnMain(() =>
            {
                var root = new FrameLayout(context);
                root.AddView(preview.View);
                root.Layout(0, 0, 480, 640);
            });
            // Asks for 600x460 at 50 frames a second; the frame check below expects the camera's
            // closest preview size instead.
            var source = new CameraSource(preview, new VideoConfig(600, 460, 50));
            var inputs = Wait(source.GetInputs());
            Assert.Equal(new[] { "Back-Facing Camera", "Front-Facing Camera" }, inputs.Select((i) => i.Name));
            source.Input = facing == CameraFacing.Front ? source.FrontInput : source.BackInput;
            // The input's Id is the camera index that Camera.DeliverPreviewFrame and Camera.Open
            // take.
            var cameraId = int.Parse(source.Input.Id);

            var frames = new BlockingCollection<(string Format, int Width, int Height, int Orientation, byte[] Bytes)>();
            source.OnRaiseFrame += (frame) =>
            {
                var b = frame.Buffers[0];
                // ToArray copies the bytes while the frame is being raised, so the comparisons
                // later see what that frame held.
                frames.Add((b.Format.Name, b.Width, b.Height, b.Orientation, b.DataBuffer.ToArray()));
            };
            Wait(source.Start());

            // 640x480 is the preview size closest to 600x460; NV21 has 12 bits a pixel.
            var first = Pattern(640 * 480 * 3 / 2, 1);
            var second = Pattern(640 * 480 * 3 / 2, 2);
            // Retried because the camera takes a frame only once the preview runs, which may be
            // after Start's future completes.
            Assert.True(SpinWait.SpinUntil(() => Camera.DeliverPreviewFrame(cameraId, first), 5000), "the preview did not start");
            Assert.True(frames.TryTake(out var raised1, 5000));
            Thread.Sleep(25); // the source takes at most one frame per 1000/50 ms
            Assert.True(Camera.DeliverPreviewFrame(cameraId, second));
            Assert.True(frames.TryTake(out var raised2, 5000));

            // Width and height stay 640x480 at any rotation: the turn is reported in Orientation
            // while the bytes arrive unchanged.
            Assert.Equal((VideoFormat.Nv21Name, 640, 480, orientation), (raised1.Format, raised1.Width, raised1.Height, raised1.Orientation));
            Assert.Equal(first, raised1.Bytes);
            Assert.Equal(orientation, raised2.Orientation);
            Assert.Equal(second, raised2.Bytes);

            Wait(source.Stop());
            // Once stopped, the camera takes no more preview frames.
            Assert.False(Camera.DeliverPreviewFrame(cameraId, first));
            Camera.Open(cameraId).Release(); // released: it opens again
        }

        [Fact]
        public void CaptureSourcesRefuseWithoutPermission()
        {
            var context = NewContext();
            // Without the camera or record-audio permission, both constructors throw.
            Assert.Throws<Exception>(() => new CameraSource(new CameraPreview(context, LayoutScale.Contain), new VideoConfig(640, 480, 30)));
            Assert.Throws<Exception>(() => new AudioRecordSource(context, Narrowband));
        }

        // PCM handed to the microphone comes out in order, in frames whose duration fits their length and whose
        // timestamps follow each other by those durations.
        [Fact]
        public void AudioRecordSourceRaisesMicrophonePcmInOrder()
        {
            var source = new AudioRecordSource(NewContext(Permission.RecordAudio), Narrowband);
            var frames = new BlockingCollection<(double Duration, long Timestamp, byte[] Bytes)>();
            source.OnRaiseFrame += (frame) => frames.Add((frame.Duration, frame.SystemTimestamp, frame.Buffers[0].DataBuffer.ToArray()));
            Wait(source.Start());

            // 3200 bytes are 200 ms; the microphone gets them as 1000 and 2200 bytes, so the
            // raised frames need not match the feeds.
            var pcm = Pattern(3200, 3);
            AudioRecord.FeedMicrophone(pcm.Take(1000).ToArray());
            AudioRecord.FeedMicrophone(pcm.Skip(1000).ToArray());
            var received = new System.Collections.Generic.List<(double Duration, long Timestamp, byte[] Bytes)>();
            // Frames are read until their bytes add up to the input, since the number of frames is
            // not fixed.
            while (received.Sum((f) => f.Bytes.Length) < pcm.Length)
            {
                Assert.True(frames.TryTake(out var frame, 5000));
                received.Add(frame);
            }
            Wait(source.Stop());

            Assert.Equal(pcm, received.SelectMany((f) => f.Bytes).ToArray());
            for (var i = 0; i < received.Count; i++)
            {
                Assert.Equal(received[i].Bytes.Length / 16.0, received[i].Duration, 6); // 8 kHz mono 16-bit: 16 bytes a ms
                if (i > 0)
                {
                    // Each timestamp gap equals the previous frame's duration in ticks: a 320-byte
                    // frame lasts 20 ms, 200000 ticks.
                    Assert.Equal((long)(received[i - 1].Duration * TimeSpan.TicksPerMillisecond), received[i].Timestamp - received[i - 1].Timestamp);
                }
            }
        }

        [Fact]
        public void HeadsetBroadcastsSwitchTheAudioRouting()
        {
            var context = NewContext(Permission.RecordAudio);
            var source = new AudioRecordSource(context, Narrowband);
            var audio = (AudioManager)context.GetSystemService(Context.AudioService);
            Action<Intent> send = (intent) =>
            {
                context.SendBroadcast(intent);
                OnMain(() => { }); // after the receivers
            };
            // Making the source already puts the audio manager in communication mode with the
            // speakerphone on.
            Assert.Equal((Mode.InCommunication, true, false), (audio.Mode, audio.SpeakerphoneOn, audio.WiredHeadsetOn));

            // A wired headset plugged in (state 1) turns the speakerphone off and asks the source
            // to reset its timestamps.
            send(new Intent(Intent.ActionHeadsetPlug).PutExtra("state", 1));
            Assert.Equal((false, true), (audio.SpeakerphoneOn, audio.WiredHeadsetOn));
            Assert.True(source.ForceTimestampReset);
            send(new Intent(Intent.ActionHeadsetPlug).PutExtra("state", 0));
            Assert.Equal((true, false), (audio.SpeakerphoneOn, audio.WiredHeadsetOn));

            // A connected Bluetooth headset turns the speaker and wired routes off and starts SCO;
            // disconnecting it returns to the speakerphone.
            send(new Intent(BluetoothHeadset.ActionConnectionStateChanged).PutExtra(BluetoothProfile.ExtraState, (int)ProfileState.Connected));
            Assert.Equal((false, false, true, true), (audio.SpeakerphoneOn, audio.WiredHeadsetOn, audio.BluetoothScoOn, audio.ScoStarted));
            send(new Intent(BluetoothHeadset.ActionConnectionStateChanged).PutExtra(BluetoothProfile.ExtraState, (int)ProfileState.Disconnected));
            Assert.Equal((true, false, false), (audio.SpeakerphoneOn, audio.BluetoothScoOn, audio.ScoStarted));

            source.Destroy(); // unregisters its receiver
            send(new Intent(Intent.ActionHeadsetPlug).PutExtra("state", 1));
            // The speakerphone stays on: the destroyed source no longer reacts to the plug
            // broadcast.
            Assert.True(audio.SpeakerphoneOn);
        }

        [Fact]
        public void BlackListedModelsRecordFromTheMic()
        {
            const string model = "Black-Listed Test Phone";
            // Build.Model and the black list are static, so the finally block puts both back for
            // the other tests.
            var oldModel = Build.Model;
            var context = NewContext(Permission.RecordAudio);
            AudioRecordSource.AddDeviceToVoiceCommunicationBlackList(model);
            try
            {
                Assert.Contains(model, AudioRecordSource.GetVoiceCommunicationBlackList());
                Build.Model = model;
                // A black-listed model records from the plain microphone and leaves the audio mode
                // untouched.
                Assert.Equal(global::Android.Media.AudioSource.Mic, new AudioRecordSource(context, Narrowband).AudioSource);
                Assert.Equal(Mode.Normal, ((AudioManager)context.GetSystemService(Context.AudioService)).Mode); // no routing
                AudioRecordSource.RemoveDeviceFromVoiceCommunicationBlackList(model);
                Assert.DoesNotContain(model, AudioRecordSource.GetVoiceCommunicationBlackList());
                // Off the list, the same model records with the voice-communication source again.
                Assert.Equal(global::Android.Media.AudioSource.VoiceCommunication, new AudioRecordSource(context, Narrowband).AudioSource);
            }
            finally
            {
                Build.Model = oldModel;
                AudioRecordSource.RemoveDeviceFromVoiceCommunicationBlackList(model);
            }
        }

        // The speaker plays silence while the sink is starved, then the frames' bytes in order, then silence again,
        // on the stream type set after the sink was made.
        [Fact]
        public void AudioTrackSinkPlaysFramesInOrderBetweenSilence()
        {
            // Discards whatever earlier tests left played on the music stream.
            AudioTrack.TakePlayed(Stream.Music);
            var played = new System.Collections.Generic.List<byte>();
            var sink = new AudioTrackSink(Narrowband);
            sink.AudioStreamType = Stream.Music;
            try
            {
                // 640 bytes are 40 ms of silence played before any frame arrives, so the first
                // non-zero byte marks where the frames start.
                Assert.True(SpinWait.SpinUntil(() => { played.AddRange(AudioTrack.TakePlayed(Stream.Music)); return played.Count >= 640; }, 5000));
                var pcm = Pattern(4800, 4); // 300 ms
                var format = new VALMEBEX.IceLink.Pcm.Format(Narrowband);
                // Fifteen 320-byte frames of 20 ms each, the 300 ms of the pattern.
                for (var offset = 0; offset < pcm.Length; offset += 320)
                {
                    sink.ProcessFrame(new AudioFrame(20, new AudioBuffer(DataBuffer.Wrap(pcm, offset, 320), format)));
                }
                // Counts the bytes after the last non-zero one; this is silence only because
                // Pattern never yields zero.
                Func<int> trailingSilence = () => played.Count - 1 - played.FindLastIndex((b) => b != 0);
                Assert.True(SpinWait.SpinUntil(() => { played.AddRange(AudioTrack.TakePlayed(Stream.Music)); return played.Count > 640 + pcm.Length && trailingSilence() >= 640; }, 5000));

                var start = played.FindIndex((b) => b != 0);
                Assert.True(start >= 640);
                Assert.Equal(pcm, played.Skip(start).Take(pcm.Length).ToArray());
                // Everything after the pattern is zero: no frame is replayed or repeated.
                Assert.All(played.Skip(start + pcm.Length), (b) => Assert.Equal(0, b));
            }
            finally
            {
                // Destroy runs even on a failed assertion, so the sink does not keep playing into
                // the next test.
                sink.Destroy();
            }
        }

        // The screen shows two colours; the frames are ARGB (bitmap memory: R, G, B, A) of the screen's size.
        [Fact]
        public void MediaProjectionSourceRaisesTheScreenUntilStopped()
        {
            var context = new Context();
            var display = DisplayOf(context);
            display.Width = 60; // rows of 240 bytes, padded to 256
            display.Height = 48;
            // The top 24 rows are 0xFF112233 and the bottom 24 are 0xFFCCBBAA, both fully opaque.
            var screen = Enumerable.Range(0, 60 * 48).Select((i) => i < 60 * 24 ? unchecked((int)0xFF112233) : unchecked((int)0xFFCCBBAA)).ToArray();
            var source = new MediaProjectionSource(new MediaProjection(display), context, 30);
            var frames = new BlockingCollection<(string Format, int Width, int Height, byte[] Bytes)>();
            source.OnRaiseFrame += (frame) =>
            {
                var b = frame.Buffers[0];
                frames.Add((b.Format.Name, b.Width, b.Height, b.DataBuffer.ToArray()));
            };
            Wait(source.Start());

            // The screen is shown twice, so the source must raise a second frame and not only its
            // first.
            for (var shown = 0; shown < 2; shown++)
            {
                display.Show(screen);
                Assert.True(frames.TryTake(out var frame, 5000));
                Assert.Equal((VideoFormat.ArgbName, 60, 48), (frame.Format, frame.Width, frame.Height));
                var expected = Enumerable.Range(0, 60 * 48).SelectMany((i) => i < 60 * 24 ? new byte[] { 0x11, 0x22, 0x33, 0xFF } : new byte[] { 0xCC, 0xBB, 0xAA, 0xFF });
                // The frame holds 60*48*4 = 11520 bytes, so the row padding the comment above
                // mentions does not appear in it.
                Assert.Equal(expected.ToArray(), frame.Bytes);
            }

            Wait(source.Stop());
            display.Show(screen);
            // After Stop, a newly shown screen raises no frame within 100 ms.
            Assert.False(frames.TryTake(out _, 100));
        }

        [Fact]
        public void ScaledFramesContainCoverOrStretch()
        {
            Func<LayoutFrame, (int, int, int, int)> box = (f) => (f.X, f.Y, f.Width, f.Height);
            // A 640x480 frame in a 480x640 view: letterbox scales by min(480/640, 640/480) = 0.75
            // to 480x360, centred at y = (640-360)/2 = 140.
            Assert.Equal((0, 140, 480, 360), box(LayoutFrame.GetScaledFrame(LayoutScale.Letterbox, 480, 640, 640, 480)));
            // Crop scales by 640/480 to 853x640 and centres it at x = (480-853)/2, so -186 after
            // truncation.
            Assert.Equal((-186, 0, 853, 640), box(LayoutFrame.GetScaledFrame(LayoutScale.Crop, 480, 640, 640, 480)));
            // None stretches the frame to the whole 480x640 view.
            Assert.Equal((0, 0, 480, 640), box(LayoutFrame.GetScaledFrame(LayoutScale.None, 480, 640, 640, 480)));
        }

        [Fact]
        public void H264NalUnitsAreTold()
        {
            Func<byte[], DataBuffer> nal = (bytes) => DataBuffer.Wrap(bytes);
            // The NAL type is the low five bits of the byte after the start code: 0x67 is 7 (SPS),
            // 0x68 is 8 (PPS, here after a 3-byte start code), 0x65 is 5 (IDR) and 0x41 is 1,
            // which the last check requires not to be a key frame, unlike the SPS.
            Assert.True(VALMEBEX.IceLink.H264.Utility.IsSps(nal(new byte[] { 0, 0, 0, 1, 0x67, 0x42 })));
            Assert.True(VALMEBEX.IceLink.H264.Utility.IsPps(nal(new byte[] { 0, 0, 1, 0x68, 0xCE })));
            Assert.True(VALMEBEX.IceLink.H264.Utility.IsIdr(nal(new byte[] { 0, 0, 0, 1, 0x65, 0x88 })));
            Assert.True(VALMEBEX.IceLink.H264.Utility.IsKeyFrame(nal(new byte[] { 0, 0, 0, 1, 0x67 })));
            Assert.False(VALMEBEX.IceLink.H264.Utility.IsKeyFrame(nal(new byte[] { 0, 0, 0, 1, 0x41, 0x9A })));
        }
    }
}
