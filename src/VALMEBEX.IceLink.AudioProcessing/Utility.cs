/*
 * Checks that the native processor can be loaded and run. It creates a 16 kHz mono processor,
 * pushes one silent 20 ms frame through it, and resolves the returned future when a frame comes
 * out. Exceptions thrown during setup reject the future.
 */
using System;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.Pcm;

namespace VALMEBEX.IceLink.AudioProcessing
{
     public class Utility
     {
          public static Future<object> Initialize()
          {
               //use a low power format
               return Initialize(new AecProcessor(new AudioConfig(16000, 1)));
          }

          private static Future<object> Initialize(AecProcessor aecProcessor)
          {
               var promise = new Promise<object>();
               try
               {
                    DoInitialize(aecProcessor, promise);
               }
               catch (Exception ex)
               {
                    promise.Reject(ex);
               }
               return promise;
          }

          private static void DoInitialize(AecProcessor aecProcessor, Promise<object> promise)
          {
               aecProcessor.OnRaiseFrame += (frame) =>
               {
                    promise.Resolve(null);
                    // Destroy is dispatched to another thread instead of running inside the
                    // handler, because the handler is still executing within the processor's own
                    // DoProcessFrame.
                    ManagedThread.Dispatch(() =>
                    {
                         aecProcessor.Destroy();
                    });
               };

               int frameDuration = 20;

               var aecInputFormat = aecProcessor.InputFormat;

               // Zero-filled frame sized at two bytes per sample: 16000 × 1 × 2 × 20 / 1000 = 640
               // bytes.
               aecProcessor.ProcessFrame(new AudioFrame(frameDuration, new AudioBuffer(
                    DataBuffer.Wrap(new byte[aecInputFormat.ClockRate * aecInputFormat.ChannelCount * 2 * frameDuration / 1000], true),
                    aecInputFormat)));
          }
     }
}
