// Stand-in for Mono.Android (not Android itself): Android.Views, Android.Widget and Android.Text.
// Views keep their properties and a minimal layout: View.Layout sets the bounds and fires the layout listeners; a view
// group lays out its children by their layout params (MatchParent fills, WrapContent keeps the size, margins place them),
// and setting a child's LayoutParameters posts that layout to the main thread. No measuring, no drawing.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.Views
{
    /// <summary>A view.</summary>
    public class View : Java.Lang.Object
    {
        private readonly List<IOnLayoutChangeListener> layoutListeners = new List<IOnLayoutChangeListener>();
        private ViewGroup.LayoutParams layoutParameters;
        private ViewTreeObserver observer;
        private float translationX;
        private float translationY;
        internal ViewGroup parent;

        /// <summary>Creates a view.</summary>
        public View(Context context)
        {
            Context = context;
        }

        /// <summary>Listens for layout changes.</summary>
        public interface IOnLayoutChangeListener
        {
            /// <summary>Called when the view's bounds changed in a layout.</summary>
            void OnLayoutChange(View v, int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom);
        }

        /// <summary>The arguments of <see cref="LayoutChange"/>.</summary>
        public class LayoutChangeEventArgs : EventArgs
        {
            internal LayoutChangeEventArgs(View v, int[] bounds)
            {
                V = v;
                (Left, Top, Right, Bottom, OldLeft, OldTop, OldRight, OldBottom) = (bounds[0], bounds[1], bounds[2], bounds[3], bounds[4], bounds[5], bounds[6], bounds[7]);
            }

            public View V { get; }
            public int Left { get; }
            public int Top { get; }
            public int Right { get; }
            public int Bottom { get; }
            public int OldLeft { get; }
            public int OldTop { get; }
            public int OldRight { get; }
            public int OldBottom { get; }
        }

        /// <summary>Raised when the view's bounds changed in a layout.</summary>
        public event EventHandler<LayoutChangeEventArgs> LayoutChange;

        public Context Context { get; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
        public int Width => Right - Left;
        public int Height => Bottom - Top;
        /// <summary>
        /// Android reports the size from the last measure pass; this stub has no measuring and
        /// gives the laid-out size.
        /// </summary>
        public int MeasuredWidth => Width;
        public int MeasuredHeight => Height;
        public float Alpha { get; set; } = 1;
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public float ScaleX { get; set; } = 1;
        public int ScrollY { get; private set; }

        /// <summary>The layout params; setting them requests a layout.</summary>
        public ViewGroup.LayoutParams LayoutParameters
        {
            get
            {
                return layoutParameters;
            }
            set
            {
                layoutParameters = value;
                RequestLayout();
            }
        }

        /// <summary>The observer of the view's tree (the root's).</summary>
        public ViewTreeObserver ViewTreeObserver => parent != null ? parent.ViewTreeObserver : observer ??= new ViewTreeObserver();

        public void SetX(float x) => translationX = x - Left;
        public void SetY(float y) => translationY = y - Top;
        public float GetX() => Left + translationX;
        public float GetY() => Top + translationY;
        /// <summary>
        /// The colour is ignored in this stub; Android sets it as the view's background.
        /// </summary>
        public void SetBackgroundColor(Android.Graphics.Color color)
        {
        }

        /// <summary>
        /// Only y is kept in this stub; Android scrolls both axes.
        /// </summary>
        public void ScrollTo(int x, int y) => ScrollY = y;
        public void Invalidate()
        {
        }

        public void BringToFront() => parent?.BringChildToFront(this);
        public void AddOnLayoutChangeListener(IOnLayoutChangeListener listener) => layoutListeners.Add(listener);
        public bool Post(Action action) => new Handler(Looper.MainLooper).Post(action);

        /// <summary>Posts a layout of the parent's children to the main thread.</summary>
        public void RequestLayout()
        {
            var group = parent;
            group?.Post(() =>
            {
                group.LayoutChildren();
                var root = group;
                while (root.parent != null)
                {
                    root = root.parent;
                }
                root.ViewTreeObserver.DispatchOnGlobalLayout();
            });
        }

        /// <summary>Sets the view's bounds; fires the layout listeners when they changed.</summary>
        public void Layout(int l, int t, int r, int b)
        {
            var bounds = new[] { l, t, r, b, Left, Top, Right, Bottom };
            bool changed = l != Left || t != Top || r != Right || b != Bottom;
            (Left, Top, Right, Bottom) = (l, t, r, b);
            OnLayout(changed, l, t, r, b);
            if (changed)
            {
                foreach (var listener in layoutListeners.ToArray())
                {
                    listener.OnLayoutChange(this, l, t, r, b, bounds[4], bounds[5], bounds[6], bounds[7]);
                }
                LayoutChange?.Invoke(this, new LayoutChangeEventArgs(this, bounds));
            }
            if (parent == null)
            {
                ViewTreeObserver.DispatchOnGlobalLayout();
            }
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        protected virtual void OnDetachedFromWindow()
        {
        }

        internal void Detach() => OnDetachedFromWindow();
    }

    /// <summary>A view holding child views.</summary>
    public class ViewGroup : View
    {
        private readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        /// <summary>Layout params: a size or MatchParent/WrapContent.</summary>
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public int Width;
            public int Height;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }
        }

        /// <summary>Layout params with margins.</summary>
        public class MarginLayoutParams : LayoutParams
        {
            public int LeftMargin;
            public int TopMargin;

            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }
        }

        public int ChildCount => children.Count;
        public View GetChildAt(int index) => children[index];
        public void AddView(View child) => AddView(child, child.LayoutParameters ?? GenerateDefaultLayoutParams());

        public void AddView(View child, LayoutParams parameters)
        {
            if (child.parent != null)
            {
                // Android throws IllegalStateException here; this stub throws
                // InvalidOperationException, so handlers written for the Java exception do not
                // catch it.
                throw new InvalidOperationException("The specified child already has a parent.");
            }
            children.Add(child);
            child.parent = this;
            child.LayoutParameters = parameters;
        }

        public void RemoveView(View child)
        {
            if (children.Remove(child))
            {
                child.parent = null;
                child.Detach();
            }
        }

        protected virtual LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom) => LayoutChildren();

        internal void BringChildToFront(View child)
        {
            children.Remove(child);
            children.Add(child);
        }

        internal void LayoutChildren()
        {
            foreach (var child in children.ToArray())
            {
                var p = child.LayoutParameters;
                int w = p.Width == LayoutParams.MatchParent ? Width : p.Width == LayoutParams.WrapContent ? child.Width : p.Width;
                int h = p.Height == LayoutParams.MatchParent ? Height : p.Height == LayoutParams.WrapContent ? child.Height : p.Height;
                var m = p as MarginLayoutParams;
                int x = m?.LeftMargin ?? 0;
                int y = m?.TopMargin ?? 0;
                child.Layout(x, y, x + w, y + h);
            }
        }
    }

    /// <summary>Observes a view tree.</summary>
    public sealed class ViewTreeObserver : Java.Lang.Object
    {
        private readonly List<IOnGlobalLayoutListener> listeners = new List<IOnGlobalLayoutListener>();

        /// <summary>Listens for layouts of the tree.</summary>
        public interface IOnGlobalLayoutListener
        {
            void OnGlobalLayout();
        }

        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener) => listeners.Add(listener);
        public void RemoveOnGlobalLayoutListener(IOnGlobalLayoutListener listener) => listeners.Remove(listener);
        public void RemoveGlobalOnLayoutListener(IOnGlobalLayoutListener listener) => listeners.Remove(listener);

        internal void DispatchOnGlobalLayout()
        {
            foreach (var listener in listeners.ToArray())
            {
                listener.OnGlobalLayout();
            }
        }
    }

    /// <summary>A view showing a surface texture; the texture is made when the view is first laid out with a size.</summary>
    public class TextureView : View
    {
        public TextureView(Context context) : base(context)
        {
        }

        public class SurfaceTextureAvailableEventArgs : EventArgs
        {
            internal SurfaceTextureAvailableEventArgs(Android.Graphics.SurfaceTexture surface, int width, int height)
            {
                (Surface, Width, Height) = (surface, width, height);
            }

            public Android.Graphics.SurfaceTexture Surface { get; }
            public int Width { get; }
            public int Height { get; }
        }

        public class SurfaceTextureDestroyedEventArgs : EventArgs
        {
            internal SurfaceTextureDestroyedEventArgs(Android.Graphics.SurfaceTexture surface)
            {
                Surface = surface;
            }

            public Android.Graphics.SurfaceTexture Surface { get; }
        }

        public event EventHandler<SurfaceTextureAvailableEventArgs> SurfaceTextureAvailable;
        public event EventHandler<SurfaceTextureDestroyedEventArgs> SurfaceTextureDestroyed;

        public Android.Graphics.SurfaceTexture SurfaceTexture { get; private set; }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            if (SurfaceTexture == null && Width > 0 && Height > 0)
            {
                SurfaceTexture = new Android.Graphics.SurfaceTexture(0);
                SurfaceTextureAvailable?.Invoke(this, new SurfaceTextureAvailableEventArgs(SurfaceTexture, Width, Height));
            }
        }

        protected override void OnDetachedFromWindow()
        {
            var surface = SurfaceTexture;
            if (surface != null)
            {
                SurfaceTexture = null;
                SurfaceTextureDestroyed?.Invoke(this, new SurfaceTextureDestroyedEventArgs(surface));
            }
        }
    }

    /// <summary>Receives the device's orientation in degrees from the sensor.</summary>
    public abstract class OrientationEventListener : Java.Lang.Object
    {
        private static readonly List<OrientationEventListener> enabled = new List<OrientationEventListener>();

        protected OrientationEventListener(Context context, Android.Hardware.SensorDelay rate)
        {
        }

        public abstract void OnOrientationChanged(int orientation);

        /// <summary>
        /// Always true in this stub; Android returns false when the device has no suitable sensor.
        /// </summary>
        public bool CanDetectOrientation() => true;

        public void Enable()
        {
            lock (enabled)
            {
                enabled.Remove(this);
                enabled.Add(this);
            }
        }

        public void Disable()
        {
            lock (enabled)
            {
                enabled.Remove(this);
            }
        }

        // Device side (not part of Android): the orientation sensor reports degrees to the enabled listeners, on the main thread.
        public static void SensorChanged(int degrees)
        {
            OrientationEventListener[] targets;
            lock (enabled)
            {
                targets = enabled.ToArray();
            }
            foreach (var listener in targets)
            {
                new Handler(Looper.MainLooper).Post(() => listener.OnOrientationChanged(degrees));
            }
        }
    }

    /// <summary>Display rotations.</summary>
    public enum SurfaceOrientation
    {
        Rotation0 = 0,
        Rotation90 = 1,
        Rotation180 = 2,
        Rotation270 = 3,
    }

    /// <summary>A surface that a producer draws into.</summary>
    public class Surface : Java.Lang.Object
    {
        internal Android.Hardware.Display.VirtualDisplay Producer;
    }

    /// <summary>The window manager.</summary>
    public interface IWindowManager : Android.Runtime.IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    internal sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    /// <summary>A display: its rotation, size and density, and (device side) what its screen shows.</summary>
    public class Display : Java.Lang.Object
    {
        private (int[] Pixels, int Width, int Height, int Version) screen;

        // Device side (not part of Android): the setters rotate the display and set the screen's size and density.
        public SurfaceOrientation Rotation { get; set; }
        public int Width { get; set; } = 720;
        public int Height { get; set; } = 1280;
        public int DensityDpi { get; set; } = 320;

        /// <summary>
        /// Only DensityDpi is filled in this stub; Android also sets the pixel size, density and
        /// scaled density.
        /// </summary>
        public void GetMetrics(Android.Util.DisplayMetrics outMetrics)
        {
            outMetrics.DensityDpi = DensityDpi;
        }

        public void GetSize(Android.Graphics.Point outSize)
        {
            (outSize.X, outSize.Y) = (Width, Height);
        }

        // Device side (not part of Android): the screen shows these colours (0xAARRGGBB, Width x Height, row by row).
        public void Show(int[] argb)
        {
            if (argb.Length != Width * Height)
            {
                throw new ArgumentException("The screen shows Width x Height pixels.");
            }
            lock (this)
            {
                screen = ((int[])argb.Clone(), Width, Height, screen.Version + 1);
            }
        }

        internal (int[] Pixels, int Width, int Height, int Version) Screen()
        {
            lock (this)
            {
                return screen;
            }
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    /// <summary>A view showing a bitmap.</summary>
    public class ImageView : View
    {
        private ScaleType scaleType = ScaleType.FitCenter;

        public ImageView(Context context) : base(context)
        {
        }

        /// <summary>How the bitmap is fitted to the view.</summary>
        public sealed class ScaleType : Java.Lang.Object
        {
            public static readonly ScaleType FitCenter = new ScaleType();
            public static readonly ScaleType CenterCrop = new ScaleType();
            public static readonly ScaleType FitXy = new ScaleType();
        }

        // Device side (not part of Android): the bitmap the view shows.
        public Android.Graphics.Bitmap Bitmap { get; private set; }

        public void SetScaleType(ScaleType value) => scaleType = value;
        public ScaleType GetScaleType() => scaleType;
        public void SetImageBitmap(Android.Graphics.Bitmap bitmap) => Bitmap = bitmap;
    }

    /// <summary>A view group placing children by rules (the stand-in: at their margins).</summary>
    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }
    }

    /// <summary>A view group stacking its children.</summary>
    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
    }

    /// <summary>A view showing text.</summary>
    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; } = "";

        // Device side (not part of Android): the stand-in's font gives every line this height, in pixels.
        public int LineHeight => 20;

        /// <summary>The lines of the text layout (the stand-in wraps only at '\n'), 0 before the view is laid out.</summary>
        public int LineCount => Layout == null ? 0 : Text.Split('\n').Length;

        /// <summary>The text layout, made once the view has been laid out with a size.</summary>
        public new Android.Text.Layout Layout => Width > 0 && Height > 0 ? new Android.Text.LineLayout(LineHeight) : null;
    }
}

namespace Android.Text
{
    /// <summary>A text layout.</summary>
    public abstract class Layout : Java.Lang.Object
    {
        public abstract int GetLineTop(int line);
    }

    internal sealed class LineLayout : Layout
    {
        private readonly int lineHeight;

        internal LineLayout(int lineHeight) => this.lineHeight = lineHeight;

        public override int GetLineTop(int line) => line * lineHeight;
    }
}
