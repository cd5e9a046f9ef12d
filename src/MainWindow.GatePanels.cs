/*
 * Builds three alternative connection panels for one peer: a confirm prompt, an in-progress view
 * and a failure view. Each panel is a three-column grid with the local node on the left, the
 * content in the middle and the remote node on the right, and each starts collapsed. The builders
 * save the panel and every text block or border that changes later (remote initial, name and sub
 * line, step text, percent, bar fill, step chips, failure message) into window fields so other
 * code can update them. Clicks go to StartConnect, CancelConnect or the back handler, which
 * releases the peer. gateChips and gateChipLabels need at least three slots before
 * BuildGateProgress runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace FileLinkUI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Gives all three panels the same column layout: two fixed 96 px columns for the nodes and
        /// a star column for the middle. The grid starts Collapsed, so nothing shows until other
        /// code sets a panel visible.
        /// </summary>
        private Grid GateFrame()
        {
            Grid g = new Grid { VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            return g;
        }

        /// <summary>
        /// Builds one endpoint node: an optional pulsing ring behind a 46 px disc that holds an
        /// initial, then a name line and a sub line. The three text blocks come back through out
        /// parameters so the caller can keep them and fill or change the text later. The pulse and
        /// glow flags only change how the node looks.
        /// </summary>
        private StackPanel GateNode(string name, string sub, string ringBrush, string bg, string fg,
            bool pulse, bool glow, out System.Windows.Controls.TextBlock initial,
            out System.Windows.Controls.TextBlock nameTb, out System.Windows.Controls.TextBlock subTb)
        {
            StackPanel p = new StackPanel
            {
                Width = 96,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid orb = new Grid { Width = 52, Height = 52, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            p.Children.Add(orb);
            // The 52 px ring is 6 px wider than the disc. It sits in the same single-cell grid, so
            // it stays centred behind the disc while it grows from its middle, because
            // RenderTransformOrigin is 0.5, 0.5.
            Ellipse ring = new Ellipse
            {
                Width = 52,
                Height = 52,
                Stroke = Hex("#5522E3A6"),
                StrokeThickness = 1,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
            };
            // The pulse flag only hides or shows the ring. The scale and fade animations below
            // start either way.
            ring.Visibility = pulse ? Visibility.Visible : Visibility.Collapsed;
            System.Windows.Media.ScaleTransform st = new System.Windows.Media.ScaleTransform(1.0, 1.0);
            ring.RenderTransform = st;
            // One animation object drives both ScaleX and ScaleY, so the ring grows evenly from 52
            // px to about 75 px (52 × 1.45) every 1.9 s and then jumps back.
            System.Windows.Media.Animation.DoubleAnimation pa = new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.45, new Duration(TimeSpan.FromSeconds(1.9)));
            pa.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, pa);
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, pa);
            // The fade uses the same 1.9 s duration as the scale, so the ring reaches zero opacity
            // just as it reaches full size. The restart from small and opaque is therefore hard to
            // notice.
            System.Windows.Media.Animation.DoubleAnimation fa = new System.Windows.Media.Animation.DoubleAnimation(0.55, 0.0, new Duration(TimeSpan.FromSeconds(1.9)));
            fa.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            ring.BeginAnimation(System.Windows.UIElement.OpacityProperty, fa);
            orb.Children.Add(ring);
            // A corner radius of 23 on a 46 px square turns the border into a full circle.
            Border disc = new Border
            {
                Width = 46,
                Height = 46,
                CornerRadius = new CornerRadius(23),
                BorderThickness = new Thickness(1.5),
                BorderBrush = Hex(ringBrush),
                Background = Hex(bg),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // ShadowDepth 0 places the shadow straight under the disc, so it shows as an even halo
            // of the signal colour rather than an offset drop shadow.
            if (glow)
                disc.Effect = new DropShadowEffect
                {
                    Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CSignal),
                    BlurRadius = 16,
                    ShadowDepth = 0,
                    Opacity = 0.32
                };
            // The initial gets no text here. Callers fill it through the out parameter.
            initial = new System.Windows.Controls.TextBlock { FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Hex(fg), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            disc.Child = initial;
            orb.Children.Add(disc);
            // MaxWidth matches the 96 px node column, so long names end in an ellipsis instead of
            // spilling into the middle column.
            nameTb = new System.Windows.Controls.TextBlock { Text = name, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Hex(CText), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, MaxWidth = 96, Margin = new Thickness(0, 7, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center };
            p.Children.Add(nameTb);
            subTb = new System.Windows.Controls.TextBlock { Text = sub, FontSize = 9, Foreground = Hex(CMute), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, MaxWidth = 96, Margin = new Thickness(0, 2, 0, 0), FontFamily = new System.Windows.Media.FontFamily("Consolas"), TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center };
            p.Children.Add(subTb);
            return p;
        }

        /// <summary>
        /// Each panel gets its own local node. Only the sub line is kept, and it goes into
        /// gateLocalSubs, so that list gains one entry per panel built. The initial and name blocks
        /// are thrown away because they never change after this.
        /// </summary>
        private StackPanel GateLocalNode()
        {
            System.Windows.Controls.TextBlock initial, nameTb, subTb;
            StackPanel p = GateNode("本机", "", CLineLit, "#FF141B28", CDim, false, false, out initial, out nameTb, out subTb);
            gateLocalSubs.Add(subTb);
            return p;
        }

        /// <summary>
        /// Dashed connector for one side of a centred element. Side 0 leaves a 14 px gap on its
        /// right and any other value leaves the gap on its left, so the dashes stop short of the
        /// mark or button between them.
        /// </summary>
        private System.Windows.Shapes.Rectangle GateDash(int side, string color)
        {
            // StrokeDashArray values are multiples of StrokeThickness. With a thickness of 2, each
            // dash is 2.8 px and each gap 5.2 px, so the pattern repeats every 8 px. The ±8 offset
            // animations rely on that period.
            return new System.Windows.Shapes.Rectangle
            {
                Height = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Stroke = Hex(color),
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 1.4, 2.6 },
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Margin = side == 0 ? new Thickness(0, 0, 14, 0) : new Thickness(14, 0, 0, 0)
            };
        }

        /// <summary>
        /// A round badge showing a single glyph. The font size scales with the badge: a 24 px mark
        /// gets a font of about 10 px (24 × 0.42), and the radius of size / 2 keeps it circular at
        /// any size.
        /// </summary>
        private Border GateMark(string glyph, string ringBrush, string bg, string fg, double size)
        {
            Border m = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = Hex(bg), BorderBrush = Hex(ringBrush), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
            m.Child = new System.Windows.Controls.TextBlock { Text = glyph, FontSize = size * 0.42, FontWeight = FontWeights.Bold, Foreground = Hex(fg), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            return m;
        }

        /// <summary>
        /// Builds the panel that asks the user to confirm the link. The middle has a status line,
        /// an animated dashed line with the confirm button set into it, and a hint. The remote node
        /// is a placeholder until other code fills it.
        /// </summary>
        private Grid BuildGateConfirm()
        {
            Grid frame = GateFrame();
            // The field is assigned before any children are added. Other code only gets the
            // finished grid through this field and the return value.
            this.gateConfirm = frame;
            StackPanel local = GateLocalNode();
            Grid.SetColumn(local, 0);
            frame.Children.Add(local);
            Grid mid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(mid, 1);
            frame.Children.Add(mid);
            mid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Margin below the status line spaces it from the button row beneath.
            System.Windows.Controls.TextBlock head = new System.Windows.Controls.TextBlock { Text = "两端尚未连接", FontSize = 10, Foreground = Hex(CMute), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 9) };
            Grid.SetRow(head, 0);
            mid.Children.Add(head);

            Grid seg = new Grid { Height = 34 };
            Grid.SetRow(seg, 1);
            mid.Children.Add(seg);
            seg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            seg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            seg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // dash0 gets no Grid.SetColumn call, so it stays in the default column 0, left of the
            // button.
            System.Windows.Shapes.Rectangle dash0 = GateDash(0, "#FF2A3446");
            seg.Children.Add(dash0);
            // The button fills its fixed 132 × 34 size with a diagonal gradient (135°) that runs
            // from the signal colour into blue.
            this.gateOk = new Border
            {
                Height = 34,
                Width = 132,
                CornerRadius = new CornerRadius(9),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new System.Windows.Media.LinearGradientBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CSignal),
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF2E7BFF"), 135)
            };
            Grid okContent = new Grid();
            okContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            okContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Stretch.Uniform fits the path geometry into the 12 px box whatever its own
            // coordinates are, keeping its proportions.
            System.Windows.Shapes.Path arrow = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M3 9h9l-2.4-2.4L11 5.2 15.8 10 11 14.8 9.6 13.4 12 11H3zM18 14h-6l2.4 2.4L13 17.8 8.2 13 13 8.2l1.4 1.4L12 12h6z"),
                Fill = Hex("#FF06121A"),
                Width = 12,
                Height = 12,
                Stretch = System.Windows.Media.Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            };
            okContent.Children.Add(arrow);
            this.gateOkLabel = new System.Windows.Controls.TextBlock
            {
                Text = "确认连接",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = Hex("#FF06121A"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(this.gateOkLabel, 1);
            okContent.Children.Add(this.gateOkLabel);
            okContent.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            okContent.VerticalAlignment = VerticalAlignment.Center;
            this.gateOk.Child = okContent;
            // Hover feedback only changes opacity, so the gradient stays the same.
            this.gateOk.MouseEnter += (s, ev) => { this.gateOk.Opacity = 0.88; };
            this.gateOk.MouseLeave += (s, ev) => { this.gateOk.Opacity = 1.0; };
            // The action fires on mouse-up, not mouse-down. The retry button on the failure panel
            // calls the same StartConnect.
            this.gateOk.MouseLeftButtonUp += (s, ev) => { StartConnect(); };
            Grid.SetColumn(this.gateOk, 1);
            seg.Children.Add(this.gateOk);
            System.Windows.Shapes.Rectangle dash1 = GateDash(1, "#FF2A3446");
            Grid.SetColumn(dash1, 2);
            seg.Children.Add(dash1);
            // Both dash offsets move one full 8 px pattern period per 1.6 s, so each loop restarts
            // without a visible jump. The offsets have opposite signs, so the two sides flow in
            // opposite directions along their strokes.
            System.Windows.Media.Animation.DoubleAnimation pull = new System.Windows.Media.Animation.DoubleAnimation(0, -8, new Duration(TimeSpan.FromSeconds(1.6)));
            pull.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            dash0.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, pull);
            System.Windows.Media.Animation.DoubleAnimation push = new System.Windows.Media.Animation.DoubleAnimation(0, 8, new Duration(TimeSpan.FromSeconds(1.6)));
            push.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            dash1.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, push);

            // Kept in a field so other code can replace the hint text. It truncates with an
            // ellipsis rather than wrapping.
            gateCHint = new System.Windows.Controls.TextBlock { Text = "确认后只在本机与对方之间直连，文件不经过服务器中转", FontSize = 9.5, Foreground = Hex(CMute), TextAlignment = TextAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 9, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetRow(gateCHint, 2);
            mid.Children.Add(gateCHint);

            System.Windows.Controls.TextBlock initial, nameTb, subTb;
            // Remote placeholder showing "—" with no pulse or glow. Its three text blocks are
            // saved in the gateC* fields for later updates.
            StackPanel rp = GateNode("—", "", CLineLit, "#FF141B28", CText, false, false, out initial, out nameTb, out subTb);
            Grid.SetColumn(rp, 2);
            frame.Children.Add(rp);
            gateCInit = initial; gateCName = nameTb; gateCSub = subTb;
            return frame;
        }

        /// <summary>
        /// Builds the in-progress panel. The middle holds a row with the current step and
        /// percentage, a progress bar with a moving shimmer, and a row with three step chips and a
        /// cancel link. The remote node here pulses and glows.
        /// </summary>
        private Grid BuildGateProgress()
        {
            Grid frame = GateFrame();
            this.gateProg = frame;
            StackPanel local = GateLocalNode();
            Grid.SetColumn(local, 0);
            frame.Children.Add(local);
            Grid mid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(mid, 1);
            frame.Children.Add(mid);
            mid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid row1 = new Grid();
            Grid.SetRow(row1, 0);
            mid.Children.Add(row1);
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Step description kept in a field for later updates. It sits in the star column, so
            // it truncates before it can push the percentage off the row.
            this.gatePStep = new System.Windows.Controls.TextBlock { Text = "正在与对方建立直连…", FontSize = 10.5, Foreground = Hex(CDim), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(this.gatePStep, 0);
            row1.Children.Add(this.gatePStep);
            // The percentage starts at "0%". It uses a monospaced font, so its width changes less
            // as the digits update.
            this.gatePPct = new System.Windows.Controls.TextBlock { Text = "0%", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Hex(CSignal), FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(this.gatePPct, 1);
            row1.Children.Add(this.gatePPct);

            // The track is a Grid so the background border and the fill border can overlap in one
            // cell.
            this.gateBarTrack = new Grid { Height = 10, Margin = new Thickness(0, 8, 0, 0) };
            Grid.SetRow(this.gateBarTrack, 1);
            mid.Children.Add(this.gateBarTrack);
            this.gateBarTrack.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(5),
                Background = Hex("#FF141C2A"),
                BorderBrush = Hex("#FF1E2838"),
                BorderThickness = new Thickness(1)
            });
            // The fill starts at width 0 and is left-aligned, so setting its Width elsewhere grows
            // it from the left over the track. ClipToBounds keeps the shimmer inside whatever
            // width the fill has.
            this.gateBarFill = new Border
            {
                CornerRadius = new CornerRadius(5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 0,
                ClipToBounds = true,
                Background = new System.Windows.Media.LinearGradientBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CSignal),
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(CAccent), 0)
            };
            this.gateBarTrack.Children.Add(this.gateBarFill);
            // The shimmer canvas is also clipped to its own bounds. While the fill is 0 wide, the
            // shimmer cannot be seen at all.
            System.Windows.Controls.Canvas shimCanvas = new System.Windows.Controls.Canvas { ClipToBounds = true };
            System.Windows.Shapes.Rectangle shim = new System.Windows.Shapes.Rectangle { Width = 80, Height = 10 };
            System.Windows.Media.LinearGradientBrush shimBrush = new System.Windows.Media.LinearGradientBrush();
            shimBrush.StartPoint = new System.Windows.Point(0, 0);
            shimBrush.EndPoint = new System.Windows.Point(1, 0);
            shimBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0.0));
            shimBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(70, 255, 255, 255), 0.5));
            shimBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 1.0));
            shim.Fill = shimBrush;
            // At Left = -90 the 80 px band lies fully left of the fill, so each sweep begins
            // off-screen.
            System.Windows.Controls.Canvas.SetLeft(shim, -90);
            shimCanvas.Children.Add(shim);
            this.gateBarFill.Child = shimCanvas;
            // Each 1.7 s loop moves the band's left edge from -90 to 460. A fill narrower than 460
            // px is crossed completely, so the band enters and leaves unseen at both ends.
            System.Windows.Media.Animation.DoubleAnimation shimAnim = new System.Windows.Media.Animation.DoubleAnimation(-90, 460, new Duration(TimeSpan.FromSeconds(1.7)));
            shimAnim.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            shim.BeginAnimation(System.Windows.Controls.Canvas.LeftProperty, shimAnim);

            Grid row3 = new Grid { Margin = new Thickness(0, 9, 0, 0) };
            Grid.SetRow(row3, 2);
            mid.Children.Add(row3);
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // StepChip puts the chips into slots 0, 1 and 2 in this order, so the index used to
            // restyle a chip matches the step shown on it.
            StackPanel chips = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            chips.Children.Add(this.StepChip("① 交换地址", 0));
            chips.Children.Add(this.StepChip("② 穿透 NAT", 1));
            chips.Children.Add(this.StepChip("③ 加密握手", 2));
            Grid.SetColumn(chips, 0);
            row3.Children.Add(chips);
            // The cancel link is a plain TextBlock with hover colours and a mouse-up handler
            // rather than a Button, matching the other custom controls here.
            System.Windows.Controls.TextBlock cancel = new System.Windows.Controls.TextBlock { Text = "取消", FontSize = 10.5, Foreground = Hex(CMute), Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            cancel.MouseEnter += (s, ev) => { cancel.Foreground = Hex(CText); };
            cancel.MouseLeave += (s, ev) => { cancel.Foreground = Hex(CMute); };
            cancel.MouseLeftButtonUp += (s, ev) => { CancelConnect(); };
            Grid.SetColumn(cancel, 1);
            row3.Children.Add(cancel);

            System.Windows.Controls.TextBlock initial, nameTb, subTb;
            // Unlike the other two panels, this remote node uses the signal colour with both pulse
            // and glow turned on. Its blocks are saved in the gateP* fields.
            StackPanel rp = GateNode("—", "", CSignal, "#FF10231F", CSignal, true, true, out initial, out nameTb, out subTb);
            Grid.SetColumn(rp, 2);
            frame.Children.Add(rp);
            this.gatePInit = initial; this.gatePName = nameTb; this.gatePSub = subTb;
            return frame;
        }

        /// <summary>
        /// Makes one step chip with muted defaults. It stores the border and its label in slot i of
        /// gateChips and gateChipLabels so other code can restyle them later. An index outside
        /// those arrays throws.
        /// </summary>
        private Border StepChip(string text, int i)
        {
            Border b = new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 6, 0),
                Background = Hex("#FF141C2A"),
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.TextBlock t = new System.Windows.Controls.TextBlock { Text = text, FontSize = 9, Foreground = Hex(CMute) };
            b.Child = t;
            this.gateChips[i] = b;
            this.gateChipLabels[i] = t;
            return b;
        }

        /// <summary>
        /// Builds the failure panel. The middle has a red heading, a dashed line broken by an ×
        /// mark, a message block that other code fills, and retry and back actions. The remote node
        /// uses muted red colours.
        /// </summary>
        private Grid BuildGateFail()
        {
            Grid frame = GateFrame();
            this.gateFail = frame;
            StackPanel local = GateLocalNode();
            Grid.SetColumn(local, 0);
            frame.Children.Add(local);
            Grid mid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(mid, 1);
            frame.Children.Add(mid);
            // Four auto-height rows for the heading, the dashed line, the message and the actions,
            // top to bottom.
            for (int i = 0; i < 4; i++) mid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            System.Windows.Controls.TextBlock head = new System.Windows.Controls.TextBlock { Text = "未能建立直连", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Hex(CDanger), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(head, 0);
            mid.Children.Add(head);

            Grid seg = new Grid { Height = 24 };
            Grid.SetRow(seg, 1);
            mid.Children.Add(seg);
            seg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            seg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            seg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            seg.Children.Add(GateDash(0, "#FF7A3038"));
            // With size 24 the × glyph is drawn at about 10 px (24 × 0.42).
            Border failMark = GateMark("×", "#FF4A2530", "#FF1A1116", CDanger, 24);
            Grid.SetColumn(failMark, 1);
            seg.Children.Add(failMark);
            System.Windows.Shapes.Rectangle dash1 = GateDash(1, "#FF7A3038");
            Grid.SetColumn(dash1, 2);
            seg.Children.Add(dash1);

            // Starts empty and wraps within 460 px, so a long failure reason takes several centred
            // lines instead of being cut off.
            this.gateFMsg = new System.Windows.Controls.TextBlock { Text = "", FontSize = 10, Foreground = Hex(CDim), TextWrapping = TextWrapping.Wrap, LineHeight = 15, TextAlignment = TextAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, MaxWidth = 460, Margin = new Thickness(0, 8, 0, 0) };
            Grid.SetRow(this.gateFMsg, 2);
            mid.Children.Add(this.gateFMsg);

            StackPanel actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
            // Hover only swaps the background between two fixed colours.
            Border retry = new Border { Height = 30, Width = 96, CornerRadius = new CornerRadius(8), Cursor = System.Windows.Input.Cursors.Hand, Background = Hex("#FF1D2738"), Margin = new Thickness(0, 0, 8, 0) };
            retry.Child = new System.Windows.Controls.TextBlock { Text = "重新连接", FontSize = 11.5, Foreground = Hex(CText), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            retry.MouseEnter += (s, ev) => { retry.Background = Hex("#FF26334A"); };
            retry.MouseLeave += (s, ev) => { retry.Background = Hex("#FF1D2738"); };
            // Retry calls the same StartConnect as the confirm button.
            retry.MouseLeftButtonUp += (s, ev) => { StartConnect(); };
            actions.Children.Add(retry);
            // The back button is transparent and only shows its outline until hovered, when it
            // takes the panel colour.
            Border back = new Border { Height = 30, Width = 68, CornerRadius = new CornerRadius(8), Cursor = System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent, BorderBrush = Hex(CLineLit), BorderThickness = new Thickness(1) };
            back.Child = new System.Windows.Controls.TextBlock { Text = "返回", FontSize = 11.5, Foreground = Hex(CDim), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            back.MouseEnter += (s, ev) => { back.Background = Hex(CPanel2); };
            back.MouseLeave += (s, ev) => { back.Background = System.Windows.Media.Brushes.Transparent; };
            back.MouseLeftButtonUp += (s, ev) =>
            {
                // Disengage needs the peer reference, so it has to run before gatePeer is cleared
                // below. It is skipped when there is no peer.
                if (gatePeer != null) engine.Disengage(gatePeer);
                gateFailShown = false;
                gatePeer = null;
                // Runs last, after the failure flag and peer have been cleared.
                RefreshLinkMode();
            };
            actions.Children.Add(back);
            Grid.SetRow(actions, 3);
            mid.Children.Add(actions);

            System.Windows.Controls.TextBlock initial, nameTb, subTb;
            // Remote placeholder in muted red colours with no pulse or glow. Its blocks are saved
            // in the gateF* fields for later updates.
            StackPanel rp = GateNode("—", "", "#FF4A2530", "#FF1A1116", CMute, false, false, out initial, out nameTb, out subTb);
            Grid.SetColumn(rp, 2);
            frame.Children.Add(rp);
            this.gateFInit = initial; this.gateFName = nameTb; this.gateFSub = subTb;
            return frame;
        }
    }
}
