using System;
using Gdk;
using GLib;
using Gtk;
using Cairo;
using Task = System.Threading.Tasks.Task;
using Timeout = GLib.Timeout;

namespace com.garmevan.console.guiutil
{
    /// <summary>
    /// An animation to represent busy-waiting on something: think Internet Explorer, 
    /// Firefox or OS X. Lighter than a spinner.
    /// </summary>
    public class WaitAnimation : DrawingArea
    {
        /// <summary>
        /// All the animation styles available for use in the WaitAnimation widget.
        /// </summary>
        public enum AnimationStyle
        {
            /// <summary>
            /// Small, fast hour-glass effect, similar to what you might see in a 
            /// non Win9x Operating System (*NIX for example)
            /// </summary>
            Default,

            /// <summary>
            /// Larger wait animation with more spokes, similar to that you may see
            /// in Internet Explorer (Win XP & later)
            /// </summary>
            IE7,

            /// <summary>
            /// Mozilla Firefox's throbber icon: Tango Icon Theme version
            /// </summary>
            FireFox,

            /// <summary>
            /// Apple's OS X style processing (spinning) animation.
            /// </summary>
            MacOS
        }

        #region Constants

        private const int DEFAULT_FRAME_RATE = 12;
        private const int DEFAULT_INNER_CIRCLE_RADIUS = 8;
        private const int DEFAULT_OUTER_CIRCLE_RADIUS = 12;
        private const int DEFAULT_SPOKE_COUNT = 10;
        private const int DEFAULT_SPOKE_THICKNESS = 4;
        private const int NUMBER_OF_DEGREES_CIRCLE = 360;
        private const int NUMBER_OF_DEGREES_HALF_CIRCLE = 180;
        private const int PERCENTAGE_OF_DARKEN = 10;

        #endregion

        #region Member variables

        private double[] angles;
        
        private uint currentSpoke;

        /// <summary>
        /// Spokes use this color; the leading ones
        /// are progressively darker shades of it.
        /// </summary>
        private Cairo.Color color = new Cairo.Color(0.75, 0.75, 0.75);

        private Cairo.Color[] colors;

        /// <summary>
        /// The rate in frames per second that the animation
        /// will update to a new state.
        /// </summary>
        private uint frameRate = DEFAULT_FRAME_RATE;

        /// <summary>
        /// The radius from the center of the animation
        /// to where the spokes start.
        /// </summary>
        private uint innerRadius = DEFAULT_INNER_CIRCLE_RADIUS;

        /// <summary>
        /// The radius from the center of the animation
        /// to where the spokes end. Defines the size
        /// of the whole animation - the center point
        /// plus the thickness will can away from this
        /// radius in all directions.
        /// </summary>
        private uint outerRadius = DEFAULT_OUTER_CIRCLE_RADIUS;

        /// <summary>
        /// Timeout ID is stored so we can
        /// stop the animation if we need to.
        /// </summary>
        private uint timeoutId;

        /// <summary>
        /// The number of spokes used in the animation.
        /// </summary>
        private uint spokeCount = DEFAULT_SPOKE_COUNT;

        /// <summary>
        /// The thickness of each spoke.
        /// </summary>
        private uint spokeThickness = DEFAULT_SPOKE_THICKNESS;

        #endregion

        #region Constructor

        /// <summary>
        /// Instantiate a new WaitAnimation widget with the specified 
        /// animation style.
        /// </summary>
        /// <param name="style">
        /// A <see cref="AnimationStyle"/>
        /// </param>
        public WaitAnimation(AnimationStyle style)
        {
            SetStyle(style);
        }

        #endregion

        #region IWidget members

        /// <summary>
        /// Set the preset animation style.  Can be one of
        /// <see cref="AnimationStyle.Default"/> (this default is for backwards 
        /// compatability) or one of:
        /// <see cref="AnimationStyle.FireFox"/>
        /// <see cref="AnimationStyle.IE7"/>
        /// <see cref="AnimationStyle.MacOS"/>
        /// </summary>
        /// <param name="style">
        /// A <see cref="AnimationStyle"/>
        /// </param>
        public void SetStyle(AnimationStyle style)
        {
            // Stopped while reconfiguring so the angle and color tables are rebuilt with the new
            // spoke count when it restarts, and restored to its previous running state.
            var oldState = Active;
            Active = false;
            switch (style)
            {
                case AnimationStyle.Default:
                    frameRate = DEFAULT_FRAME_RATE;
                    innerRadius = DEFAULT_INNER_CIRCLE_RADIUS;
                    outerRadius = DEFAULT_OUTER_CIRCLE_RADIUS;
                    spokeCount = DEFAULT_SPOKE_COUNT;
                    spokeThickness = DEFAULT_SPOKE_THICKNESS;
                    break;
                case AnimationStyle.IE7:
                    frameRate = 50;
                    innerRadius = 8;
                    outerRadius = 9;
                    spokeCount = 36;
                    spokeThickness = 4;
                    break;
                case AnimationStyle.FireFox:
                    frameRate = 12;
                    innerRadius = 6;
                    outerRadius = 7;
                    spokeCount = 9;
                    spokeThickness = 4;
                    break;
                case AnimationStyle.MacOS:
                    frameRate = 12;
                    innerRadius = 5;
                    outerRadius = 11;
                    spokeCount = 12;
                    spokeThickness = 2;
                    break;
            }
            RecalcSize();
            Active = oldState;
        }

        /// <summary>
        /// Start the animation.
        /// </summary>
        public void Start()
        {
            Stop();
            BuildSpokeAngleTable();
            BuildColorTable(true);
            // Integer milliseconds per frame: 12 fps gives 83 ms, 50 fps gives 20 ms. A FrameRate
            // of 0 throws divide-by-zero.
            var frameTime = 1000u / FrameRate;
            timeoutId = Timeout.Add(frameTime, OnTimerTick);
            QueueDraw();
        }

        /// <summary>
        /// Stop the animation.
        /// </summary>
        public void Stop()
        {
            // Timeout id 0 means not running; Active reads this same value.
            if (timeoutId != 0)
            {
                Source.Remove(timeoutId);
                timeoutId = 0;
            }
            BuildColorTable(false);
            QueueDraw();
        }

        /// <summary>
        /// Start/stop the animation
        /// </summary>
        /// <param name="value">
        /// A <see cref="System.Boolean"/>
        /// </param>
        public bool Active
        {
            get => timeoutId != 0;
            set
            {
                if (value)
                    Start();
                else
                    Stop();
            }
        }

        /// <summary>
        /// A tinted copy of this value is used for the rotating sections.
        /// </summary>
        public Gdk.Color Color
        {
            // Channels are stored as 0..1 doubles and scaled to bytes here, while the setter
            // divides 16-bit Gdk values by 65535, so the two directions use different ranges.
            get => new Gdk.Color((byte) (color.R * 255), (byte) (color.G * 255), (byte) (color.B * 255));
            set
            {
                double red = value.Red / 65535d;
                double green = value.Green / 65535d;
                double blue = value.Blue / 65535d;
                color = new Cairo.Color(red, green, blue);
                BuildColorTable();
                QueueDraw();
            }
        }

        /// <summary>
        /// The rate in frames per second that the animation
        /// will update to a new state.
        /// </summary>
        public uint FrameRate
        {
            get => frameRate;
            set
            {
                var oldState = Active;
                Active = false;
                frameRate = value;
                Active = oldState;
            }
        }

        /// <summary>
        /// The radius from the center of the animation
        /// to where the spokes start.
        /// </summary>
        public uint InnerRadius
        {
            get => innerRadius;
            set
            {
                // Unlike OuterRadius, this does not change the size request because inner radius
                // cannot grow the drawn extent.
                innerRadius = value;
                QueueDraw();
            }
        }

        /// <summary>
        /// The radius from the center of the animation
        /// to where the spokes end. Defines the size
        /// of the whole animation - the center point
        /// plus the thickness will give away from this
        /// radius in all directions.
        /// </summary>
        public uint OuterRadius
        {
            get => outerRadius;
            set
            {
                outerRadius = value;
                RecalcSize();
                QueueDraw();
            }
        }

        /// <summary>
        /// The number of spokes used in the animation.
        /// </summary>
        public uint SpokeCount
        {
            get => spokeCount;
            set
            {
                // Spoke count sizes the angle and color tables, so the animation restarts to
                // rebuild them.
                var oldState = Active;
                Active = false;
                spokeCount = value;
                Active = oldState;
            }
        }

        /// <summary>
        /// The thickness of each spoke.
        /// </summary>
        public uint SpokeThickness
        {
            get => spokeThickness;
            set
            {
                spokeThickness = value;
                RecalcSize();
                QueueDraw();
            }
        }

        #endregion

        #region Class methods

        /// <summary>
        /// Where all the actual drawing occurs.
        /// </summary>
        /// <param name="context">
        /// A <see cref="Context"/>
        /// </param>
        /// <param name="width">
        /// A <see cref="System.Int32"/>
        /// </param>
        /// <param name="height">
        /// A <see cref="System.Int32"/>
        /// </param>
        protected void Draw(Context context, int width, int height)
        {
            // Nothing is drawn while stopped, so a stopped widget shows an empty area.
            if (SpokeCount <= 0 || context == null || timeoutId == 0) return;
            context.Antialias = Antialias.Subpixel;
            context.LineCap = LineCap.Round;
            context.LineWidth = SpokeThickness;

            var center = new PointD(width / 2, height / 2);
            var spokeToDraw = currentSpoke;
            for (var i = 0u; i < SpokeCount; i++, spokeToDraw++)
            {
                // Drawing starts at currentSpoke and wraps, so color index i stays fixed while the
                // angle rotates; the darkest colors trail the moving head.
                spokeToDraw = spokeToDraw % SpokeCount;
                context.Color = colors[i];
                var start = GetCoordinate(center, InnerRadius, angles[spokeToDraw]);
                var end = GetCoordinate(center, OuterRadius, angles[spokeToDraw]);
                context.MoveTo(start);
                context.LineTo(end);
                context.Stroke();
            }
        }

        /// <summary>
        /// Override to handle being drawn on exposure events.
        /// </summary>
        /// <param name="args">
        /// A <see cref="Gdk.EventExpose"/>
        /// </param>
        /// <returns>
        /// A <see cref="System.Boolean"/>
        /// </returns>
        protected override bool OnExposeEvent(EventExpose args)
        {
            var window = args.Window;
            using (var cr = Gdk.CairoHelper.Create(window))
            {
                window.GetSize(out var width, out var height);
                Draw(cr, width, height);
                ((IDisposable) cr.Target).Dispose();
            }
            return true;
        }

        /// <summary>
        /// Method to handle state changes in the animation.
        /// </summary>
        /// <returns>
        /// A <see cref="System.Boolean"/>
        /// </returns>
        protected bool OnTimerTick()
        {
            // Advances one spoke per tick and wraps at SpokeCount; returning true keeps the GLib
            // timeout running.
            currentSpoke = ++currentSpoke % SpokeCount;
            QueueDraw();
            return true;
        }

        /// <summary>
        /// Begin animation on view
        /// </summary>
        protected override void OnRealized()
        {
            base.OnRealized();
            Start();
        }

        /// <summary>
        /// Stop animation on window close.
        /// </summary>
        protected override void OnUnrealized()
        {
            Stop();
            base.OnUnrealized();
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Update spacing if spokes increase (avoids clipping).
        /// </summary>
        private void RecalcSize()
        {
            // Diameter plus a thickness margin on each side: default 12 radius and 4 thickness
            // give a 32 by 32 request.
            var width = (int) (OuterRadius + SpokeThickness) * 2;
            SetSizeRequest(width, width);
        }

        /// <summary>
        /// Figure out how points lie on circles of different sizes.
        /// </summary>
        /// <param name="circleCenter">
        /// A <see cref="PointD"/>
        /// </param>
        /// <param name="radius">
        /// A <see cref="System.UInt32"/>
        /// </param>
        /// <param name="angle">
        /// A <see cref="System.Double"/>
        /// </param>
        /// <returns>
        /// A <see cref="PointD"/>
        /// </returns>
        private PointD GetCoordinate(PointD circleCenter, uint radius, double angle)
        {
            // Degrees to radians; angle 0 points right and angles grow clockwise in screen
            // coordinates.
            angle = (Math.PI * angle) / NUMBER_OF_DEGREES_HALF_CIRCLE;
            var x = circleCenter.X + ((float) radius * (float) Math.Cos(angle));
            var y = circleCenter.Y + ((float) radius * (float) Math.Sin(angle));
            return new PointD(x, y);
        }

        /// <summary>
        /// Build table of draw order based on number of spokes to draw.
        /// </summary>
        private void BuildSpokeAngleTable()
        {
            // Integer division in degrees: 36 spokes give 10 each, but 7 would give 51, leaving a
            // gap of 54 at the end.
            var angle = NUMBER_OF_DEGREES_CIRCLE / spokeCount;
            angles = new double[spokeCount];
            angles[0] = 0;
            for (var i = 1; i < spokeCount; i++)
                angles[i] = angles[i - 1] + angle;
        }

        /// <summary>
        /// Darken a specific color by a specified percentage.
        /// </summary>
        /// <param name="baseColor">
        /// A <see cref="Cairo.Color"/>
        /// </param>
        /// <param name="percentage">
        /// A <see cref="System.Int32"/>
        /// </param>
        /// <returns>
        /// A <see cref="Cairo.Color"/>
        /// </returns>
        private Cairo.Color Darken(Cairo.Color baseColor, int percentage)
        {
            // Each channel drops by the given percent: 0.75 darkened by 10 becomes 0.675.
            var newRed = baseColor.R - (percentage * (baseColor.R / 100));
            var newGreen = baseColor.G - (percentage * (baseColor.G / 100));
            var newBlue = baseColor.B - (percentage * (baseColor.B / 100));
            return new Cairo.Color(Math.Min(newRed, 1d), Math.Min(newGreen, 1d),
                Math.Min(newBlue, 1d));
        }

        /// <summary>
        /// Automatically recalculates table of spoke colors.
        /// </summary>
        private void BuildColorTable()
        {
            BuildColorTable(Active);
        }

        /// <summary>
        /// Build table of draw colors based on number of active spokes 
        /// to have active. If the Animation is Stoped, dont set the 
        /// animation to be the sequence of colors, just set the Shaded
        /// color to the Animation.
        /// </summary>
        private void BuildColorTable(bool isActive)
        {
            // About a third of the spokes are shaded: 10 spokes gives 3, 36 gives 12.
            BuildColorTable(isActive, color, (int) Math.Floor(SpokeCount / 3d));
        }

        /// <summary>
        /// Fills the spoke color table from the given shade.
        /// </summary>
        private void BuildColorTable(bool isActive, Cairo.Color shadeColor, int numActiveSpokes)
        {
            colors = new Cairo.Color[SpokeCount];

            // The last numActiveSpokes spokes each get a darker shade of the spoke before them;
            // all others use the base shade.

            for (var i = 0; i < SpokeCount; i++)
            {
                if (isActive)
                {
                    // Spoke 0 is always the base shade so index i - 1 exists before any darkening.
                    if (i == 0 || i < SpokeCount - numActiveSpokes)
                        colors[i] = shadeColor;
                    else
                        colors[i] = Darken(colors[i - 1], PERCENTAGE_OF_DARKEN);
                }
                else
                    colors[i] = shadeColor;
            }
        }

        #endregion
    }
}
