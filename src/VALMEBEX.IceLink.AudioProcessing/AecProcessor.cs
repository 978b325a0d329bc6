/*
 * Acoustic echo cancellation stage in the audio pipeline. Captured frames arrive through
 * DoProcessFrame and go to the native processor. Frames played to the speaker arrive through
 * ProcessSpeakerFrame and are given to the native processor as the reference signal. Both paths
 * share one Native instance, which the constructor creates and DoDestroy releases; after that,
 * both paths do nothing. The cleaned buffer is appended to the frame and raised downstream.
 */
using System.Linq;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.Pcm;

namespace VALMEBEX.IceLink.AudioProcessing
{
     public class AecProcessor : AecPipe
     {
          private Native _Native;

          /// <summary>
          /// Default tail length. The setter clamps any value into 32..512, so 1000 becomes 512 and
          /// 10 becomes 32.
          /// </summary>
          private int _TailLength = 128;
          public int TailLength
          {
               get
               {
                    return _TailLength;
               }
               set
               {
                    _TailLength = MathAssistant.Max(32, MathAssistant.Min(512, value));
               }
          }
          
          public override string Label
          {
               get
               {
                    return "AEC Processor";
               }
          }
          
          public AecProcessor()
               : this(-1)
          {
          }
          
          public AecProcessor(AudioConfig config)
               : this(config, -1)
          {
          }
          
          public AecProcessor(AudioFormat format)
               : this(format, -1)
          {
          }
          
          public AecProcessor(IAudioOutput microphone)
               : this(microphone, -1)
          {
          }
          
          /// <summary>
          /// Defaults to 48000 Hz with two channels.
          /// </summary>
          public AecProcessor(int tailLength)
               : this(new AudioConfig(48000, 2), tailLength)
          {
          }
          
          public AecProcessor(AudioConfig config, int tailLength)
               : this(new VALMEBEX.IceLink.Pcm.Format(config), tailLength)
          {
          }
          
          public AecProcessor(AudioFormat format, int tailLength)
               : base(format)
          {
               // The shorter constructors pass -1 as a sentinel, which keeps the default of 128.
               if (tailLength != -1)
               {
                    this.TailLength = tailLength;
               }

               _Native = new Native(format.ClockRate, format.ChannelCount);
          }
          
          public AecProcessor(IAudioOutput microphone, int tailLength)
               : this(microphone.OutputFormat, tailLength)
          {
               AddInput(microphone);
          }

          protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
          {
               // The field is read once so that the null check and the call use the same
               // reference, even if DoDestroy clears the field in between.
               var native = _Native;
               if (native != null)
               {
                    var outputBuffer = native.Capture(frame, inputBuffer, OutputFormat, _TailLength);
                    if (outputBuffer != null)
                    {
                         // The output data is freed right after RaiseFrame returns, so it is only
                         // valid while the frame is being raised.
                         frame.AddBuffer(outputBuffer);
                         RaiseFrame(frame);
                         outputBuffer.DataBuffer.Free();
                    }
                    else if (outputBuffer == null)
                    {
                         // When there is no processed output, the frame is dropped, except on the
                         // C# PCL platform, where it is passed on unchanged.
                         if (Platform.Instance.SourceLanguage == SourceLanguage.Cs && Platform.Instance.Architecture == Architecture.Pcl)
                         {
                              RaiseFrame(frame);
                         }
                    }
               }
          }

          protected override void ProcessSpeakerFrame(AudioFrame frame)
          {
               var native = _Native;
               if (native != null)
               {
                    native.Render(frame);
               }
          }
          
          protected override void DoDestroy()
          {
               base.DoDestroy();
               
               if (_Native != null)
               {
                    _Native.Destroy();
                    _Native = null;
               }
          }
     }
}
