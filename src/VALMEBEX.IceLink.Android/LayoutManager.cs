/*
 * Places local and remote video views inside an Android ViewGroup. The constructor adds a
 * transparent RelativeLayout that is sized to fill the container. It re-runs Layout whenever the
 * container's bounds change and registers a one-shot global layout listener that sizes the inner
 * layout once the container is measured. Layout asks the base class for frames at the inner
 * layout's size and applies each one as an X/Y position plus width and height layout parameters.
 * Views are added to and removed from the inner layout, not the container.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// A specialized layout manager for Android ViewGroups.
    /// </summary>
    public class LayoutManager : LayoutManager<View>
    {
        /// <summary>
        /// The caller's ViewGroup; its measured size drives the inner layout.
        /// </summary>
        private ViewGroup container;
        /// <summary>
        /// Holds the managed views; its layout parameters carry the size Layout computes frames
        /// for, so InitializeLayout must size it before Layout does anything.
        /// </summary>
        private ViewGroup innerContainer;

        /// <summary>
        /// Gets the container.
        /// </summary>
        public ViewGroup Container
        {
            get
            {
                return container;
            }
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="container">The container.</param>
        public LayoutManager(ViewGroup container)
            : this(container, null)
        {

        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="preset">The preset.</param>
        public LayoutManager(ViewGroup container, LayoutPreset preset)
            : base(preset)
        {
            this.container = container;

            innerContainer = new RelativeLayout(container.Context);
            innerContainer.SetBackgroundColor(global::Android.Graphics.Color.Transparent);
            container.AddView(innerContainer);

            // Fires on each layout pass; Layout runs only when an edge moved, so passes with
            // unchanged bounds do no work.
            container.AddOnLayoutChangeListener(new Events.OnLayoutChangeListenerDelegate((v, left, top, right, bottom, oldLeft, oldTop, oldRight, oldBottom) =>
            {
                if (left != oldLeft || top != oldTop || right != oldRight || bottom != oldBottom)
                {
                    Layout();
                }
            }));

            // Covers the first measurement, when the container may still be 0 x 0 and Layout would
            // skip.
            InitializeOnGlobalLayout();
        }

        /// <summary>
        /// Adds a view.
        /// </summary>
        /// <param name="view">The view.</param>
        protected override void AddView(View view)
        {
            innerContainer.AddView(view);
        }

        /// <summary>
        /// Removes a view.
        /// </summary>
        /// <param name="view">The view.</param>
        protected override void RemoveView(View view)
        {
            innerContainer.RemoveView(view);
        }

        /// <summary>
        /// Dispatches an action to the main thread.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="arg1">The first argument.</param>
        /// <param name="arg2">The second argument.</param>
        protected override void DispatchToMainThread(Action2<object, object> action, object arg1, object arg2)
        {
            // Wraps the two-argument action in a closure for Utility.DispatchToMainThread,
            // capturing both arguments.
            Utility.DispatchToMainThread(() =>
            {
                action(arg1, arg2);
            });
        }

        /// <summary>
        /// Performs a layout.
        /// </summary>
        public override void Layout()
        {
            // Refreshes the inner layout's size from the container first, so frames are computed
            // for the current size.
            InitializeLayout();

            var innerContainerLayoutParams = innerContainer.LayoutParameters;
            int width = innerContainerLayoutParams.Width;
            int height = innerContainerLayoutParams.Height;
            // Before the container is measured the size is not positive and nothing is moved.
            if (width > 0 && height > 0)
            {
                var localView = GetLocalView();
                var remoteViewIds = GetRemoteViewIds();
                // remoteViews is indexed in step with layout.RemoteFrames below: the i-th frame is
                // applied to the i-th view.
                var remoteViews = GetRemoteViews(remoteViewIds);

                Layout layout;
                try
                {
                    // A failure to compute frames is logged and leaves all views where they were.
                    layout = GetLayout(width, height, remoteViews.Count, remoteViewIds);
                }
                catch (Exception ex)
                {
                    Log.Error("Could not get layout.", ex);
                    return;
                }

                if (localView != null)
                {
                    var localFrame = layout.LocalFrame;

                    localView.SetX(localFrame.X);
                    localView.SetY(localFrame.Y);

                    // Layout parameters must be reassigned for the new width and height to take
                    // effect; SetX and SetY only move the view.
                    var localViewLayoutParams = localView.LayoutParameters;
                    localViewLayoutParams.Width = localFrame.Width;
                    localViewLayoutParams.Height = localFrame.Height;
                    localView.LayoutParameters = localViewLayoutParams;

                    // In local mode the local view is raised above the others. In remote mode each
                    // remote view is raised in turn, so the last one ends up on top.
                    if (Mode == LayoutMode.Local)
                    {
                        localView.BringToFront();
                    }
                }

                var remoteFrames = layout.RemoteFrames;
                for (int ii = 0; ii < remoteFrames.Length; ii++)
                {
                    var remoteFrame = remoteFrames[ii];

                    var remoteView = remoteViews[ii];
                    remoteView.SetX(remoteFrame.X);
                    remoteView.SetY(remoteFrame.Y);

                    var remoteViewLayoutParams = remoteView.LayoutParameters;
                    remoteViewLayoutParams.Width = remoteFrame.Width;
                    remoteViewLayoutParams.Height = remoteFrame.Height;
                    remoteView.LayoutParameters = remoteViewLayoutParams;

                    if (Mode == LayoutMode.Remote)
                    {
                        remoteView.BringToFront();
                    }
                }

                // Requests a redraw of the inner layout after positions and sizes change.
                innerContainer.Invalidate();
            }
        }

        /// <summary>
        /// Initializes an automatic layout refresh when the global layout has been updated.
        /// </summary>
        protected void InitializeOnGlobalLayout()
        {
            container.ViewTreeObserver.AddOnGlobalLayoutListener(new Events.OnGlobalLayoutListenerDelegate((sender) =>
            {
                // The listener stays registered until the container has a positive size, then
                // removes itself so later changes rely on the layout change listener.
                if (InitializeLayout())
                {
                    var observer = container.ViewTreeObserver;
                    try
                    {
                        // Below Jelly Bean only RemoveGlobalOnLayoutListener exists; on later
                        // versions the newer method is tried, with the older one as a fallback if
                        // it is missing at runtime.
                        if (Build.VERSION.SdkInt < BuildVersionCodes.JellyBean)
                        {
                            observer.RemoveGlobalOnLayoutListener(sender);
                        }
                        else
                        {
                            try
                            {
                                observer.RemoveOnGlobalLayoutListener(sender);
                            }
                            catch (Java.Lang.NoSuchMethodError)
                            {
                                observer.RemoveGlobalOnLayoutListener(sender);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed removal is only logged; the listener keeps firing, and
                        // InitializeLayout changes nothing when size and position already match.
                        Log.Error("Could not remove global layout listener.", ex);
                    }
                }
            }));
        }

        /// <summary>
        /// Initializes the container to its starting size.
        /// </summary>
        /// <returns>True if the layout was initialized, false otherwise.</returns>
        protected bool InitializeLayout()
        {
            int width = container.Width;
            int height = container.Height;
            // Returns false while the container is unmeasured. Otherwise it makes the inner layout
            // match the container's size and sit at its origin, writing layout parameters and
            // position only when they differ.
            if (width > 0 && height > 0)
            {
                var defaultInnerContainerLayoutParams = innerContainer.LayoutParameters;
                if (width != defaultInnerContainerLayoutParams.Width ||
                    height != defaultInnerContainerLayoutParams.Height)
                {
                    defaultInnerContainerLayoutParams.Width = width;
                    defaultInnerContainerLayoutParams.Height = height;
                    innerContainer.LayoutParameters = defaultInnerContainerLayoutParams;
                }

                if (innerContainer.GetX() != 0 || innerContainer.GetY() != 0)
                {
                    innerContainer.SetX(0);
                    innerContainer.SetY(0);
                }

                return true;
            }
            return false;
        }
    }
}
