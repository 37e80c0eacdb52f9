/*
 * Paints a device screen inside the text box: first a rounded ivory panel, then the text held in
 * screenContent, which is split on tabs. The first field picks one of two layouts, the second is
 * never read, and each later field is one line. The CI900 layout draws rows at a fixed 13-point
 * size with an optional highlighted span. The other layout reads a position, a font code and text
 * from each field and scales the position to the measured glyph size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Controller_Win
{
    public class ScreenTextBox : TextBox
    {
        public String screenContent = "";
        Pen pen = new Pen(new SolidColorBrush(Colors.Black), 2);
        Brush brush = new SolidColorBrush(Colors.Ivory);
        Rect bounds = new Rect(15, 10, 260, 165);
        FormattedText txt = new FormattedText("N/A", System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, new Typeface("Lucida Console"), 18, Brushes.Black);
        /// <summary>
        /// A font code modulo 10 picks the row: column 0 divides the x position, column 1 divides
        /// the y position, and column 2 is the point size used to draw.
        /// </summary>
        int[,] fontSizeTable = new int[4,3] { { 8, 12, 8 }, { 16, 24, 15 }, { 32, 48, 30 }, { 56 , 90, 48 } };
        public ScreenTextBox()
        {
            // Makes WPF look up a style keyed on ScreenTextBox instead of the inherited TextBox
            // style.
            this.DefaultStyleKey = typeof(ScreenTextBox);
        }
        private double getFontWidth(Typeface font, int font_size)
        {
            FormattedText txt = new FormattedText("a", System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, font, font_size, Brushes.Black);
            return txt.Width;
        }
        private double getFontHeight(Typeface font, int font_size)
        {
            FormattedText txt = new FormattedText("a", System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, font, font_size, Brushes.Black);
            return txt.Height;
        }
        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            // The panel is painted first so the text from reDraw lands on top of it.
            drawingContext.DrawRoundedRectangle(brush, pen, bounds, 3, 3);  // outer
            reDraw(drawingContext);

        }
        private String replaceSymbol(String str)
        {
            String res = "";

            // Codes below 0x7F pass through unchanged, the listed codes from 0x7F up map to the
            // shown characters, and any other code from 0x7F up becomes a space.
            for(int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                int code = c;

                if(code >= 0x7F)
                {
                    switch(code)
                    {
                        case 0x7F:
                            res += "<";
                            break;
                        case 0x80:
                        case 0x8D:
                            res += ">";
                            break;
                        case 0x83:
                            res += "á";
                            break;
                        case 0x84:
                            res += "é";
                            break;
                        case 0x85:
                            res += "ó";
                            break;
                        case 0x86:
                            res += "ú";
                            break;
                        case 0x87:
                            res += "ñ";
                            break;
                        case 0x88:
                            res += "¿";
                            break;
                        case 0x89:
                            res += "ê";
                            break;
                        case 0x8A:
                            res += "ã";
                            break;
                        case 0x8B:
                            res += "ç";
                            break;
                        default:
                            res += " ";
                            break;
                    }
                }
                else res += c.ToString();
            }
            return res;
        }
        private void reDraw(DrawingContext drawingContext)
        {
            if (screenContent.Length != 0)
            {
                String screenContent_converted = replaceSymbol(screenContent);
                String[] tokens = screenContent_converted.Split('\t');

                // Only the first field decides the layout; the loops in both branches start at
                // index 2, so the second field is skipped.
                if(tokens[0].Contains("CI900"))
                {
                    double fontwidth = getFontWidth(new Typeface("Lucida Console"), 13);
                    double fontheight = getFontHeight(new Typeface("Lucida Console"), 13);
                    for(int i = 2; i < tokens.Length; i++)
                    {
                        String line = tokens[i];
                        int cursoridx = 0;
                        int cursoridy = 0;
                        int txtposx = 50;
                        // Rows start one line down, with field 2 landing at y = fontheight, and
                        // the height is truncated to an int before multiplying.
                        int txtposy = (i-1) * (int)fontheight;

                        FormattedText txt;
                        if(line.Length < 2)
                        {
                            continue;
                        }
                        // A line containing ppmm is trimmed and drawn at 26 points, ten character
                        // widths in and one row lower than its slot, with ppmm shown as ppm.
                        if(line.Contains("ppmm"))
                        {
                            line = line.Trim();
                            txt = new FormattedText(line.Replace("ppmm", "ppm"), System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, new Typeface("Lucida Console"), 26, Brushes.Black);
                            drawingContext.DrawText(txt, new Point(fontwidth*10, txtposy+fontheight));
                        }
                        else
                        {
                            txt = new FormattedText(line.Substring(2), System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, new Typeface("Lucida Console"), 13, Brushes.Black);
                            // The first two characters are digits giving the start index and
                            // length of a highlight within the remaining text. For 35Hello world
                            // the box starts at 50 plus 3 widths and is 5 widths wide, and
                            // characters 3 to 7 of Hello world turn light gray. A leading space
                            // means no highlight.
                            if(line[0] != ' ')
                            {
                                cursoridx = line[0] - '0';
                                cursoridy = line[1] - '0';

                                drawingContext.DrawRectangle(new SolidColorBrush(Colors.DarkGray), null, new Rect(txtposx + cursoridx * fontwidth, txtposy, cursoridy * fontwidth, fontheight));
                                txt.SetForegroundBrush(new SolidColorBrush(Colors.LightGray), cursoridx, cursoridy);
                            }
                            drawingContext.DrawText(txt, new Point(txtposx, txtposy));
                        }    
                    }
                }
                else
                {
                    // Starts as the field's placeholder and then holds the last line drawn.
                    FormattedText txt = this.txt;
                    for (int i = 2; i < tokens.Length; i++)
                    {
                        // Each field is x;y;font code;text, and font codes of 10 and above use the
                        // same table row, code modulo 10, but draw inverted.
                        String[] attributes = tokens[i].Split(';');
                        int ftsize = int.Parse(attributes[2]);
                        int font_size = fontSizeTable[ftsize % 10, 2];
                        // Only row 0 has a size below 10, so this replacement and the 1.11 stretch
                        // below apply just to that row.
                        if (font_size < 10)
                        {
                            if (attributes[3].Contains('á')) // a blank char in base75FT proportional font causes error in text sizing. we use blank instead (0x7A).
                            {
                                attributes[3] = attributes[3].Replace('á', ' ');
                            }
                        }
                        txt = new FormattedText(attributes[3], System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, new Typeface("Lucida Console"), font_size, Brushes.Black);
                        int fontwidth = (int)getFontWidth(new Typeface("Lucida Console"), font_size);
                        int fontheight = (int)getFontHeight(new Typeface("Lucida Console"), font_size);

                        int txtposx = int.Parse(attributes[0]);
                        // Splits the raw coordinate into whole cells and a remainder: for font
                        // code 1 and x = 35, 35 / 16 = 2 cells times the measured width, plus 35 %
                        // 16 = 3, plus a 20-unit margin. The y position works the same way with
                        // divisor 24 and a 10-unit margin.
                        txtposx = fontwidth * (txtposx / fontSizeTable[ftsize % 10, 0]) + (txtposx % fontSizeTable[ftsize % 10, 0]) + 20;
                        int txtposy = int.Parse(attributes[1]);
                        txtposy = fontheight * (txtposy / fontSizeTable[ftsize % 10, 1]) + (txtposy % fontSizeTable[ftsize % 10, 1]) + 10;

                        // workaround - it fits nicely that way, not sure why (?) 
                        if (font_size < 10)
                        {
                            txtposx = (int)(txtposx * 1.11);
                        }

                        if (ftsize >= 10) //invert
                        {
                            // Inverted text sits on a dark gray box sized as the character count
                            // times the truncated glyph width, and the whole text is turned white.
                            drawingContext.DrawRectangle(new SolidColorBrush(Colors.DarkGray), null, new Rect(txtposx, txtposy, attributes[3].Length * fontwidth, fontheight));
                            txt.SetForegroundBrush(new SolidColorBrush(Colors.White));
                        }
                        drawingContext.DrawText(txt, new Point(txtposx, txtposy));
                    }
                    // The last line's text is drawn again inside a fixed frame.
                    if(screenContent.Contains("12;58;0")) // 0x7E - Click here
                    {
                        // The frame and the text point are fixed coordinates, independent of the
                        // parsed positions.
                        drawingContext.DrawRectangle(null, new Pen(new SolidColorBrush(Colors.Black), 1), new Rect(40, 60, 120, 75));
                        drawingContext.DrawText(txt, new Point(85, 90));
                    }
                }
            }
        }
    }
}
