/*
 * Draws two transfer visuals in WPF and provides a small JSON codec. RingCtl builds its layered
 * shapes once in the constructor, and each Set call then rebuilds the arc geometry, head position,
 * colours and label from the given percent and state. Spark keeps a sliding window of samples and
 * redraws everything from that list whenever a value is pushed, the baseline flag changes or the
 * canvas is resized. Json parses text with recursive calls that share one index passed by ref,
 * producing dictionaries, lists, strings, bools, longs, doubles or null; its accessors read those
 * shapes with defaults, and Serialize writes the same shapes back.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Collections.Generic;

namespace FileLinkUI {
    // Progress ring: a neutral track, the progress arc, and a small bright
    // head that travels around the ring while an accepted transfer is waiting.
    internal class RingCtl {
        /// <summary>
        /// Root is a Grid that stacks the drawing Canvas and the Center label in the same cell, so
        /// the label sits over the ring.
        /// </summary>
        public Grid Root;
        public Path Arc;          // progress arc
        public Path Spin;          // traveling head (bright)
        public TextBlock Center;   // % label or ✓/!
        // Ring radius and center inside the canvas.
        private double r = 15.5, cx = 19, cy = 19;
        /// <summary>
        /// Children are added track, arc, then head, which puts the bright head on top; the ring's
        /// placement comes from the fixed r, cx and cy, so a size of 38 centers it with 3.5 units
        /// of margin.
        /// </summary>
        public RingCtl(double size, string state) {
            Root = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
            var cv = new Canvas { Width = size, Height = size };
            Root.Children.Add(cv);
            var track = new Ellipse { Width = r*2, Height = r*2, Stroke = LineBrush(), StrokeThickness = 3 };
            track.Margin = new Thickness(0);
            cv.Children.Add(track);
            // An Ellipse is placed by its top-left corner, so it is shifted by one radius from the
            // center: 19 - 15.5 = 3.5.
            track.SetValue(Canvas.LeftProperty, cx - r);
            track.SetValue(Canvas.TopProperty, cy - r);
            Arc = new Path { StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Stroke=new SolidColorBrush(Colors.White) };
            cv.Children.Add(Arc);
            Spin = new Path { StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Visibility = Visibility.Collapsed,
                              Stroke=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFB02E")) };
            cv.Children.Add(Spin);
            // The label is a child of the Grid rather than the Canvas, so Grid alignment centers
            // it.
            Center = new TextBlock { FontSize = 9, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold,
                                     HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                                     Foreground=new SolidColorBrush(Color.FromRgb(148,160,181)) };
            Root.Children.Add(Center);
        }
        static Brush LineBrush(){ return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1E2838")); }
        /// <summary>
        /// Each call replaces the arc geometry and creates new brushes; while spinning, the head
        /// advances 24 degrees per call, so 15 calls make one full turn and the speed follows how
        /// often Set is called.
        /// </summary>
        public void Set(double pct, string state, bool accepted = false) {
            // Clamps to 0..100, so 130 draws as a full ring and -5 as empty.
            if (pct < 0) pct = 0; if (pct > 100) pct = 100;
            // The arc always draws from the top clockwise.
            Arc.Data = ArcGeo(pct, r, new Point(cx, cy));
            // Spin the head only while waiting on an accepted transfer.
            bool spin = state == "wait" && accepted;
            Spin.Visibility = spin ? Visibility.Visible : Visibility.Collapsed;
            if (spin) {
                // spinTick is kept across calls and is not reset when spinning stops, so the head
                // resumes from its last angle.
                spinTick++;
                Spin.Data = SpinGeo(spinTick * 24, r, new Point(cx, cy));
            }
            // Defaults for an active transfer: the main arc colour and the rounded percent, for
            // example 42.6 gives "43".
            string arcCol = "#FF22E3A6";
            string label = ((int)Math.Round(pct)).ToString();
            // done and fail take priority over every other state; the pct >= 100 colour applies
            // only when no named state matched.
            if (state == "done")        { label = "✓"; arcCol = "#FF4BD07E"; }
            else if (state == "fail")   { label = "!"; arcCol = "#FFFF5D6C"; }
            else if (state == "resume" || state == "pause") arcCol = "#FFFFB02E";   // amber only for resume/pause
            else if (state == "wait")   arcCol = "#FF3A4759";                        // dim when waiting
            else if (pct >= 100)        arcCol = "#FF4BD07E";
            Arc.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(arcCol));
            Center.Text = label;
            // The ✓ and ! symbols are drawn larger and in the arc colour; percent labels are dim
            // while waiting and bright otherwise.
            bool big = state=="done"||state=="fail";
            Center.FontSize = big ? 11.5 : 9;
            Center.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(big?arcCol: (state=="wait"?"#FF616C82":"#FFE9EFF9")));
        }
        int spinTick = 0;
        /// <summary>
        /// Returns a fixed 100-degree arc starting at startDeg, measured clockwise from the top;
        /// subtracting 90 moves angle 0 from the right to the top, and because y grows downward,
        /// increasing angles run clockwise, so startDeg 0 starts at (c.X, c.Y - r).
        /// </summary>
        public static System.Windows.Media.Geometry SpinGeo(double startDeg, double r, Point c) {
            double a0 = (startDeg - 90) * Math.PI / 180.0;
            double sweep = 100 * Math.PI / 180.0;
            Point startP = new Point(c.X + r*Math.Cos(a0), c.Y + r*Math.Sin(a0));
            Point endP   = new Point(c.X + r*Math.Cos(a0+sweep), c.Y+ r*Math.Sin(a0+sweep));
            var fig = new PathFigure { StartPoint = startP, IsClosed = false, IsFilled = false };
            // The large-arc flag stays false because the 100-degree sweep is under 180.
            fig.Segments.Add(new ArcSegment(endP, new Size(r,r), 0, false, SweepDirection.Clockwise, true));
            return new PathGeometry(new[]{fig});
        }
        /// <summary>
        /// Arc from the top clockwise to pct of the circle; for pct 25, deg is 90 and a1 is 0, so
        /// the end point is (c.X + r, c.Y), a quarter turn.
        /// </summary>
        public static System.Windows.Media.Geometry ArcGeo(double pct, double r, Point c) {
            // Zero returns no geometry, so the round caps do not leave a dot at the top.
            if (pct <= 0) return System.Windows.Media.Geometry.Empty;
            double deg = 360.0 * pct / 100.0;
            // An ArcSegment whose end point equals its start draws nothing, so a full 360 would
            // make the ring vanish; 359.99 keeps a visible near-full circle.
            if (deg >= 359.99) deg = 359.99;
            double a1 = (deg - 90) * Math.PI / 180.0;
            Point p1 = new Point(c.X + r*Math.Cos(a1), c.Y + r*Math.Sin(a1));
            var fig = new PathFigure { StartPoint = new Point(c.X, c.Y - r), IsClosed = false, IsFilled = false };
            // When the sweep is over 180 degrees the large-arc flag selects the longer of the two
            // arcs between the points.
            fig.Segments.Add(new ArcSegment(p1, new Size(r,r), 0, deg>180, SweepDirection.Clockwise, true));
            return new PathGeometry(new[]{fig});
        }
    }
    // Throughput sparkline: the last 80 samples scaled against the running
    // peak with headroom, drawn over a dashed grid. Flat = stall.
    internal class Spark {
        public Canvas Root;
        /// <summary>
        /// line is the stroke, area the gradient fill under it, dot marks the newest sample, and
        /// grid holds the dashed lines rebuilt on each redraw.
        /// </summary>
        Polyline line; Polygon area; Ellipse dot; Canvas grid;
        List<double> vals = new List<double>();
        double peak = 16;
        /// <summary>
        /// When false, Push records zeros instead of the given values.
        /// </summary>
        bool baseline = true;
        public Spark(){
            Root = new Canvas { ClipToBounds = true };
            grid = new Canvas();
            Root.Children.Add(grid);
            area = new Polygon { Fill = new LinearGradientBrush(Color.FromArgb(0x46,0x22,0xE3,0xA6), Color.FromArgb(0,0x22,0xE3,0xA6), 90) };
            Root.Children.Add(area);
            line = new Polyline { Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF22E3A6")), StrokeThickness=1.6, StrokeLineJoin=PenLineJoin.Round };
            Root.Children.Add(line);
            dot = new Ellipse { Width=5, Height=5, Visibility=Visibility.Collapsed, Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF22E3A6")) };
            Root.Children.Add(dot);
            // Redraw uses ActualWidth and ActualHeight, which are zero until layout, so the size
            // change after layout triggers the first real drawing.
            Root.SizeChanged += (s,e)=>Redraw();
        }
        public void SetBaseline(bool on){ baseline = on; Redraw(); }
        public void Resize(){ Redraw(); }
        /// <summary>
        /// Keeps at most 80 samples; the 81st push drops the oldest.
        /// </summary>
        public void Push(double v){
            // baseline off means flatline
            if (!baseline) v = 0;
            vals.Add(v); if (vals.Count>80) vals.RemoveAt(0); Redraw();
        }
        void Redraw(){
            // Two points are needed because the x step divides by Count - 1.
            if (vals.Count<2) return;
            double w = Root.ActualWidth, h = Root.ActualHeight;
            // Too small or not yet laid out: the previous drawing is left as it is.
            if (w<30||h<12) return;
            grid.Children.Clear();
            // dashed grid lines
            for (int li=1;li<=3;li++){double yy=h*li/4.0;
                grid.Children.Add(new Line{X1=0,Y1=yy,X2=w,Y2=yy,Stroke=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF172030")),StrokeThickness=1,StrokeDashArray=new DoubleCollection{1,4}});
            }
            // Ceiling from the current samples, with 18% headroom
            peak = 4;
            // Starting from 4 keeps small values from filling the chart; with a largest sample of
            // 10, peak becomes 11.8 and, for h = 40, that sample lands at 38 - (10/11.8)*34 ≈ 9.2
            // while a zero lands at 38.
            foreach (double v in vals) if (v>peak) peak=v;
            peak = peak*1.18;
            var pts = new PointCollection();
            // Samples are spread across the full width; 80 samples over w = 158 gives a step of 2.
            double sx = w/(vals.Count-1);
            for (int i=0;i<vals.Count;i++){
                double sy = h - 2 - (vals[i]/peak)*(h-6); // 2px floor, 4px top margin
                pts.Add(new Point(i*sx, sy));
            }
            line.Points = pts;
            var apts = new PointCollection();
            foreach (Point pp in pts) apts.Add(pp);
            // Closes the fill down to the bottom-right and bottom-left corners so the gradient
            // runs under the line.
            apts.Add(new Point(w,h)); apts.Add(new Point(0,h));
            area.Points = apts;
            dot.Visibility = Visibility.Visible;
            // Offset by half the dot's size of 5 so it is centered on the newest point.
            dot.SetValue(Canvas.LeftProperty, pts[pts.Count-1].X - 2.5);
            dot.SetValue(Canvas.TopProperty, pts[pts.Count-1].Y - 2.5);
        }
    }
    // Compact JSON reader/writer.
    internal static class Json {
        /// <summary>
        /// Reads one value from index 0 and ignores any text after it; empty or whitespace-only
        /// input yields null.
        /// </summary>
        public static object Parse(string s){ int i=0; return Value(s,ref i); }
        static void Ws(string s,ref int i){ while(i<s.Length && char.IsWhiteSpace(s[i])) i++; }
        /// <summary>
        /// Dispatches on the first non-space character; malformed input does not throw, the loops
        /// stop and return what was collected so far.
        /// </summary>
        static object Value(string s,ref int i){
            Ws(s,ref i); if(i>=s.Length) return null; char c=s[i];
            if(c=='{'){ i++; var d=new Dictionary<string,object>(); Ws(s,ref i); if(i<s.Length && s[i]=='}'){i++; return d;}
                // A repeated key overwrites the earlier value.
                while(i<s.Length){ Ws(s,ref i); if(i<s.Length && s[i]=='"'){ string k=StrLit(s,ref i); Ws(s,ref i); if(i<s.Length&&s[i]==':')i++; d[k]=Value(s,ref i); Ws(s,ref i); if(i<s.Length&&s[i]==','){i++;continue;} if(i<s.Length&&s[i]=='}'){i++;break;} break; } else break; } return d; }
            if(c=='['){ i++; var l=new List<object>(); Ws(s,ref i); if(i<s.Length&&s[i]==']'){i++;return l;}
                while(i<s.Length){ l.Add(Value(s,ref i)); Ws(s,ref i); if(i<s.Length&&s[i]==','){i++;continue;} if(i<s.Length&&s[i]==']'){i++;break;} else break; } return l; }
            if(c=='"') return StrLit(s,ref i);
            // true, false and null are recognised by their first letter, and the index jumps past
            // the word's length.
            if(c=='t'&&i+3<s.Length){ i+=4; return true; }
            if(c=='f'&&i+4<s.Length){ i+=5; return false; }
            if(c=='n'&&i+3<s.Length){ i+=4; return null; }
            // Numbers without '.', 'e' or 'E' become long ("42" gives 42L), others double ("1e3"
            // gives 1000.0); if nothing parses, null is returned without consuming input and the
            // enclosing array or object loop stops.
            int st=i; while(i<s.Length && "+-0123456789.eE".IndexOf(s[i])>=0) i++;
            string num = s.Substring(st, i-st); double dv;
            if (double.TryParse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dv)) {
                if (num.IndexOf('.') < 0 && num.IndexOf('e') < 0 && num.IndexOf('E') < 0) return (long)dv;
                return dv;
            }
            return null;
        }
        static string StrLit(string s,ref int i){ if(i<s.Length && s[i]=='"') i++; var sb=new System.Text.StringBuilder();
            while(i<s.Length){ char ch=s[i++]; if(ch=='"') break;
                if(ch=='\\'){ if(i>=s.Length) break; char c=s[i++];
                    if(c=='n')sb.Append('\n'); else if(c=='r')sb.Append('\r'); else if(c=='t')sb.Append('\t');
                    else if(c=='b')sb.Append('\b'); else if(c=='f')sb.Append('\f');
                    else if(c=='u'){ if(i+4<=s.Length){ int cp=0; if(int.TryParse(s.Substring(i,4),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out cp)) sb.Append((char)cp); i+=4; } }
                    else sb.Append(c);
                } else sb.Append(ch); }
            return sb.ToString(); }
        /// <summary>
        /// Returns null for anything that is not a parsed object; the accessors below treat a null
        /// dictionary as having no keys.
        /// </summary>
        public static Dictionary<string,object> Dict(object o){return o as Dictionary<string,object>;}
        /// <summary>
        /// Missing or null gives ""; numbers use invariant text, so 5L gives "5".
        /// </summary>
        public static string Str(Dictionary<string,object> d,string k){ if(d==null)return "";object o;if(!d.TryGetValue(k,out o)||o==null)return "";return (o as string)!=null?(string)o:Convert.ToString(o,System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Doubles are truncated toward zero (3.9 gives 3); other values are parsed from their
        /// text, so "12" gives 12, and anything unparseable gives 0.
        /// </summary>
        public static long Long(Dictionary<string,object> d,string k){ if(d==null)return 0;object o;if(!d.TryGetValue(k,out o)||o==null)return 0;if(o is long)return (long)o; if(o is double)return (long)(double)o; long r;return long.TryParse(Convert.ToString(o,System.Globalization.CultureInfo.InvariantCulture), out r)?r:0; }
        /// <summary>
        /// True only for a bool true or a value whose text is exactly "true", so the string "True"
        /// gives false.
        /// </summary>
        public static bool Bool(Dictionary<string,object> d,string k){ if(d==null)return false;object o;if(!d.TryGetValue(k,out o)||o==null)return false;if(o is bool)return (bool)o; return Convert.ToString(o,System.Globalization.CultureInfo.InvariantCulture)=="true"; }
        public static string Serialize(object o){ var sb=new System.Text.StringBuilder(); Ser(o,sb); return sb.ToString(); }
        static void Ser(object o,System.Text.StringBuilder sb){
            // Types are tested in order; any type not matched, such as a float 1.5f, falls through
            // and is written as a quoted string, "1.5".
            if(o==null){sb.Append("null");return;} if(o is string){Quote((string)o,sb);return;} if(o is bool){sb.Append((bool)o?"true":"false");return;}
            if(o is long){sb.Append(((long)o).ToString(System.Globalization.CultureInfo.InvariantCulture));return;} if(o is int){sb.Append(((int)o).ToString(System.Globalization.CultureInfo.InvariantCulture));return;}
            // "R" keeps the double exact on reparse, but 2.0 is written as 2, which Parse reads
            // back as a long.
            if(o is double){sb.Append(((double)o).ToString("R", System.Globalization.CultureInfo.InvariantCulture));return;}
            var dict = o as System.Collections.Generic.IDictionary<string,object>;
            if(dict!=null){ sb.Append('{'); bool first=true;
                foreach(var kv in dict){ if(!first)sb.Append(',');first=false; Quote(kv.Key,sb); sb.Append(':'); Ser(kv.Value,sb); } sb.Append('}'); return; }
            // Lists of reference types, such as List<string>, match IEnumerable<object> through
            // covariance.
            var lst = o as System.Collections.Generic.IEnumerable<object>;
            if(lst!=null){ sb.Append('['); bool first=true; foreach(var v in lst){ if(!first)sb.Append(',');first=false; Ser(v,sb);} sb.Append(']'); return;}
            Quote(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture),sb);
        }
        static void Quote(string s,System.Text.StringBuilder sb){ sb.Append('"'); foreach(char c in s){ if(c=='"')sb.Append("\\\"");else if(c=='\\')sb.Append("\\\\");else if(c=='\n')sb.Append("\\n");else if(c=='\r')sb.Append("\\r");else if(c=='\t')sb.Append("\\t");else if(c<' ')sb.Append("\\u").Append(((int)c).ToString("x4"));else sb.Append(c);} sb.Append('"');}
    }
}
