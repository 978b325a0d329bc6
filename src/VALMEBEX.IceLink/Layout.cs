using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// How a frame is scaled into a box. Letterbox, Crop and None are other names of Contain, Cover and Stretch.
    /// </summary>
    public enum LayoutScale
    {
        /// <summary>
        /// Fits inside the box, keeping the aspect ratio (bars fill the rest).
        /// </summary>
        Contain = 0,
        /// <summary>
        /// Covers the box, keeping the aspect ratio (the overflow is cut).
        /// </summary>
        Cover = 1,
        /// <summary>
        /// Fills the box, ignoring the aspect ratio.
        /// </summary>
        Stretch = 2,
        /// <summary>
        /// The same as Contain.
        /// </summary>
        Letterbox = Contain,
        /// <summary>
        /// The same as Cover.
        /// </summary>
        Crop = Cover,
        /// <summary>
        /// The same as Stretch.
        /// </summary>
        None = Stretch,
    }

    /// <summary>
    /// Which view floats in front.
    /// </summary>
    public enum LayoutMode
    {
        /// <summary>
        /// The local view floats in front of the remote views.
        /// </summary>
        Local,
        /// <summary>
        /// The remote views are in front of the local view.
        /// </summary>
        Remote,
    }

    /// <summary>
    /// A rectangle in a container.
    /// </summary>
    public class LayoutFrame
    {
        /// <summary>
        /// Creates a frame.
        /// </summary>
        public LayoutFrame(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Gets the left edge.
        /// </summary>
        public int X { get; private set; }

        /// <summary>
        /// Gets the top edge.
        /// </summary>
        public int Y { get; private set; }

        /// <summary>
        /// Gets the width.
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Gets the height.
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// Gets the frame of an inner size scaled into an outer box, centred.
        /// </summary>
        public static LayoutFrame GetScaledFrame(LayoutScale scale, int outerWidth, int outerHeight, int innerWidth, int innerHeight)
        {
            // Stretch, or an inner size of zero or less, fills the whole box. This also keeps the
            // divisions below from dividing by zero.
            if (scale == LayoutScale.Stretch || innerWidth <= 0 || innerHeight <= 0)
            {
                return new LayoutFrame(0, 0, outerWidth, outerHeight);
            }
            var ratioX = (double)outerWidth / innerWidth;
            var ratioY = (double)outerHeight / innerHeight;
            // 640x360 into 400x400 gives ratios 0.625 and 1.111. Contain uses 0.625, giving
            // 400x225 at (0, 87). Cover uses 1.111, giving 711x400 at (-155, 0); the negative
            // offset is the part that is cut.
            var ratio = scale == LayoutScale.Cover ? Math.Max(ratioX, ratioY) : Math.Min(ratioX, ratioY);
            var width = (int)Math.Round(innerWidth * ratio);
            var height = (int)Math.Round(innerHeight * ratio);
            return new LayoutFrame((outerWidth - width) / 2, (outerHeight - height) / 2, width, height);
        }
    }

    /// <summary>
    /// The frames of the local view and of each remote view.
    /// </summary>
    public class Layout
    {
        /// <summary>
        /// Gets or sets the local view's frame.
        /// </summary>
        public LayoutFrame LocalFrame { get; set; }

        /// <summary>
        /// Gets or sets the remote views' frames, in the order of their ids.
        /// </summary>
        public LayoutFrame[] RemoteFrames { get; set; }
    }

    /// <summary>
    /// How views are laid out: remote views share the container in a grid; the local view fills it when alone,
    /// else floats in a corner box of FloatPercent of the container's size.
    /// </summary>
    public class LayoutPreset
    {
        /// <summary>
        /// Gets or sets which view floats in front.
        /// </summary>
        public LayoutMode Mode { get; set; } = LayoutMode.Local;

        /// <summary>
        /// Gets or sets the floating local view's size in percent of the container's.
        /// </summary>
        public int FloatPercent { get; set; } = 25;

        /// <summary>
        /// Gets or sets the margin, in pixels, of the floating local view from the bottom right corner.
        /// </summary>
        public int FloatMargin { get; set; } = 10;

        /// <summary>
        /// Gets the layout for a container and a number of remote views.
        /// </summary>
        public Layout GetLayout(int width, int height, int remoteCount)
        {
            var layout = new Layout { RemoteFrames = new LayoutFrame[remoteCount] };
            // The columns are the ceiling of the square root, and the rows are just enough to hold
            // every view. For 5 views that is 3 columns and 2 rows, with one cell left empty. For
            // 0 views both are 0, and the loop never divides by them.
            var columns = (int)Math.Ceiling(Math.Sqrt(remoteCount));
            var rows = columns == 0 ? 0 : (remoteCount + columns - 1) / columns;
            for (var i = 0; i < remoteCount; i++)
            {
                int column = i % columns, row = i / columns;
                // Edges come from integer products, so the cells tile the container with no gaps.
                // A width of 100 over 3 columns gives edges 0, 33, 66 and 100, so the widths are
                // 33, 33 and 34.
                int left = column * width / columns, top = row * height / rows;
                layout.RemoteFrames[i] = new LayoutFrame(left, top, (column + 1) * width / columns - left, (row + 1) * height / rows - top);
            }
            if (remoteCount == 0)
            {
                // With no remote views the local view fills the container, whatever FloatPercent
                // is.
                layout.LocalFrame = new LayoutFrame(0, 0, width, height);
            }
            else
            {
                int floatWidth = width * FloatPercent / 100, floatHeight = height * FloatPercent / 100;
                // 1280x720 at 25 percent with a margin of 10 gives 320x180 at (950, 530).
                layout.LocalFrame = new LayoutFrame(width - floatWidth - FloatMargin, height - floatHeight - FloatMargin, floatWidth, floatHeight);
            }
            return layout;
        }
    }

    /// <summary>
    /// Keeps a local view and remote views (by id) in a container of views of type T and lays them out by a preset.
    /// </summary>
    public abstract class LayoutManager<T>
        where T : class
    {
        /// <summary>
        /// Guards _LocalView, _RemoteIds and _RemoteViews. Container changes and Layout run later,
        /// on the main thread, outside this lock.
        /// </summary>
        private readonly object _Lock = new object();
        /// <summary>
        /// Keeps the order in which ids were added, which the dictionary does not keep.
        /// </summary>
        private readonly List<string> _RemoteIds = new List<string>();
        private readonly Dictionary<string, T> _RemoteViews = new Dictionary<string, T>();
        private T _LocalView;

        /// <summary>
        /// Creates a manager laying out by the preset (the default preset when null).
        /// </summary>
        protected LayoutManager(LayoutPreset preset)
        {
            // A null preset gives the defaults: Local mode, 25 percent, a margin of 10.
            Preset = preset ?? new LayoutPreset();
        }

        /// <summary>
        /// Gets the preset.
        /// </summary>
        public LayoutPreset Preset { get; private set; }

        /// <summary>
        /// Gets which view floats in front.
        /// </summary>
        public LayoutMode Mode
        {
            get { return Preset.Mode; }
        }

        /// <summary>
        /// Adds a view to the container.
        /// </summary>
        protected abstract void AddView(T view);

        /// <summary>
        /// Removes a view from the container.
        /// </summary>
        protected abstract void RemoveView(T view);

        /// <summary>
        /// Runs the action on the main (UI) thread.
        /// </summary>
        protected abstract void DispatchToMainThread(Action2<object, object> action, object arg1, object arg2);

        /// <summary>
        /// Places the views in the container.
        /// </summary>
        public abstract void Layout();

        /// <summary>
        /// Sets the local view, replacing the previous one, and lays out.
        /// </summary>
        public void SetLocalView(T view)
        {
            T previous;
            lock (_Lock)
            {
                previous = _LocalView;
                _LocalView = view;
            }
            // The old and new views are passed as arguments, so the dispatched work uses the views
            // swapped here even if the fields change before it runs.
            DispatchToMainThread((p, v) =>
            {
                if (p != null)
                {
                    RemoveView((T)p);
                }
                if (v != null)
                {
                    AddView((T)v);
                }
                Layout();
            }, previous, view);
        }

        /// <summary>
        /// Adds a remote view under an id, replacing the view it had, and lays out.
        /// </summary>
        public void AddRemoteView(string id, T view)
        {
            T previous;
            lock (_Lock)
            {
                // A new id is added to the order once. Replacing a view keeps the id's place.
                if (!_RemoteViews.TryGetValue(id, out previous))
                {
                    _RemoteIds.Add(id);
                }
                _RemoteViews[id] = view;
            }
            DispatchToMainThread((p, v) =>
            {
                // On replace, the old view leaves the container before the new one is added.
                if (p != null)
                {
                    RemoveView((T)p);
                }
                AddView((T)v);
                Layout();
            }, previous, view);
        }

        /// <summary>
        /// Removes the remote view with the id and lays out.
        /// </summary>
        public void RemoveRemoteView(string id)
        {
            T view;
            lock (_Lock)
            {
                if (!_RemoteViews.TryGetValue(id, out view))
                {
                    // Unknown id: nothing changes and no layout runs.
                    return;
                }
                _RemoteIds.Remove(id);
                _RemoteViews.Remove(id);
            }
            DispatchToMainThread((v, unused) =>
            {
                RemoveView((T)v);
                Layout();
            }, view, null);
        }

        /// <summary>
        /// Gets the local view, or null.
        /// </summary>
        public T GetLocalView()
        {
            lock (_Lock)
            {
                return _LocalView;
            }
        }

        /// <summary>
        /// Gets the remote view ids, in the order they were added.
        /// </summary>
        public string[] GetRemoteViewIds()
        {
            lock (_Lock)
            {
                // Returns a copy, so callers can iterate it without holding the lock.
                return _RemoteIds.ToArray();
            }
        }

        /// <summary>
        /// Gets the remote views with the ids, in their order.
        /// </summary>
        public List<T> GetRemoteViews(string[] ids)
        {
            var views = new List<T>();
            lock (_Lock)
            {
                foreach (var id in ids)
                {
                    // Ids with no view are skipped, so the list can be shorter than ids.
                    if (_RemoteViews.TryGetValue(id, out var view))
                    {
                        views.Add(view);
                    }
                }
            }
            return views;
        }

        /// <summary>
        /// Gets the preset's layout for a container size and the remote views.
        /// </summary>
        public Layout GetLayout(int width, int height, int remoteCount, string[] ids)
        {
            return Preset.GetLayout(width, height, remoteCount);
        }
    }
}
