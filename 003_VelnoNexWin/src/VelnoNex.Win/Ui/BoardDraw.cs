/*
 * Rebuilds a board picture on a WPF Canvas from a string grid of stone values and a matching grid
 * of overlay names. It draws one of three styles: a xiangqi-style board, rounded icon tiles, or a
 * go-style grid. Render clears the canvas and adds shapes back to front, so later children cover
 * earlier ones: the board background, overlay blocks, dots or stones, then marker rings. Shape
 * fixes the grid size, and Render and CellCenter derive the same step and origin from it, so a
 * cell index maps to the same pixel centre in both. AddIconTile and AddText are the helpers Render
 * calls for each stone.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VelnoNex.Win;

/// <summary>棋盘手绘：底板/网格/覆盖块/石子/光标/落点/选中标记。
/// 全部画到一个 Canvas。</summary>
public static class BoardDraw
{
    /// <summary>
    /// Shared brushes are frozen once and reused on every redraw; a frozen Freezable cannot be
    /// changed and may be used from any thread.
    /// </summary>
    private static readonly Brush WoodB = Frozen(Color.FromRgb(0xE8, 0xC8, 0x7A));
    private static readonly Brush LineB = Frozen(Color.FromRgb(0x6B, 0x4A, 0x20));
    private static readonly Brush DotB = Frozen(Color.FromRgb(0xB8, 0x94, 0x4A));
    private static readonly Brush CursorB = Frozen(Color.FromRgb(0xD9, 0x4E, 0x00));
    private static readonly Brush LastB = Frozen(Color.FromRgb(0x2E, 0x7D, 0x32));
    private static readonly Brush SelB = Frozen(Color.FromRgb(0x15, 0x65, 0xC0));
    private static readonly Brush GlyphB = Frozen(Color.FromRgb(0xFF, 0xF7, 0xE6));
    private static readonly Brush GoLineB = Frozen(Color.FromRgb(0x4A, 0x34, 0x20));
    private static readonly Brush GoDotB = Frozen(Color.FromRgb(0x8A, 0x6A, 0x3B));
    private static readonly Brush GoStarB = Frozen(Color.FromRgb(0x6B, 0x4A, 0x24));

    /// <summary>
    /// Side length of the drawing area; with Margin, the longer grid axis spans 484 pixels, from 30
    /// to 514.
    /// </summary>
    public const double Px = 544;
    private const double Margin = 30;

    /// <summary>
    /// Freezing makes the brush read-only, which lets WPF skip change tracking for it.
    /// </summary>
    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// Maps a legend colour name to a brush; any other name, including the "gray" used by
    /// AddIconTile, falls to the dark grey default. Each call builds and freezes a new brush rather
    /// than returning a cached one.
    /// </summary>
    public static Brush BrushOf(string color) => color switch
    {
        "white" => Frozen(Color.FromRgb(245, 240, 230)),
        "red" => Frozen(Color.FromRgb(216, 74, 56)),
        "yellow" => Frozen(Color.FromRgb(241, 196, 15)),
        "purple" => Frozen(Color.FromRgb(142, 92, 199)),
        "blue" => Frozen(Color.FromRgb(76, 139, 245)),
        "orange" => Frozen(Color.FromRgb(242, 140, 40)),
        "green" => Frozen(Color.FromRgb(88, 179, 104)),
        "rainbow" => Frozen(Color.FromRgb(224, 86, 160)),
        "black" => Frozen(Color.FromRgb(26, 26, 26)),
        _ => Frozen(Color.FromRgb(51, 55, 61))
    };

    /// <summary>盘面尺寸：行数取 board 长度，列数取所有行最大长度（不足 2 时取默认）。</summary>
    public static (int R, int C) Shape(string[][] board)
    {
        // A null board counts as zero rows, and null rows are skipped when finding the widest row,
        // so a ragged board takes its longest row as the column count.
        int r = board?.Length ?? 0, c = 0;
        if (board != null)
            foreach (var row in board)
                if (row != null && row.Length > c) c = row.Length;
        // Both axes end up at least 2, which keeps the step divisor Max(R, C) - 1 non-zero.
        // Columns fall back to the already corrected row count: a null board gives (15, 15), one
        // row of 8 gives (15, 8), and ten rows of at most 9 give (10, 9).
        if (r < 2) r = 15;
        if (c < 2) c = r;
        return (r, c);
    }

    /// <summary>格点中心像素（块居中）。</summary>
    public static Point CellCenter(string[][] board, int row, int col)
    {
        var (R, C) = Shape(board);
        // Must stay identical to the layout in Render, or the returned centres will not line up
        // with the drawn points. For 15x15, step = 484 / 14 ≈ 34.57.
        double step = 484.0 / (Math.Max(R, C) - 1);
        double w = 60 + step * (C - 1), h = 60 + step * (R - 1);
        // Because w and h include 60 = 2 * Margin, this reduces to 30 + (484 - grid span) / 2,
        // which centres the shorter axis. For 10 rows by 9 columns, step ≈ 53.78; the rows span
        // 484, so oy = 30, and the columns span 430.2, so ox ≈ 56.9.
        double ox = (Px - w) / 2 + Margin, oy = (Px - h) / 2 + Margin;
        return new Point(ox + step * col, oy + step * row);
    }

    /// <summary>
    /// Null, empty and "0" all mean an empty point, so a board may use either convention.
    /// </summary>
    private static bool Empty(string v) => string.IsNullOrEmpty(v) || v == "0";

    /// <summary>
    /// Lookup entry per stone value: Glyph is label text that may carry a marker keyword, Color is
    /// a BrushOf name, and Shape picks an AddIconTile drawing; a null Shape lets the colour choose.
    /// </summary>
    public sealed record Legend(string Glyph, string Color, string Shape);

    /// <summary>重绘整个棋盘。style：chess 画象棋盘，tile 画图标块底板，其余画围棋式网格；
    /// overlays 与盘面同形，格内含 ice/snow/vine/poison/cage/fur 时画覆盖块。
    /// legend 按石子值查表，决定石子颜色/图标形状/标签。</summary>
    public static void Render(Canvas canvas, string style, string[][] board, string[][] overlays,
                              IReadOnlyDictionary<string, Legend>? legend,
                              int cursorR, int cursorC, int lastR, int lastC, int selR, int selC)
    {
        // Everything is rebuilt on each call; without the clear, old shapes would pile up under
        // the new ones.
        canvas.Children.Clear();
        var (R, C) = Shape(board);
        bool chess = style == "chess", tile = style == "tile";
        double step = 484.0 / (Math.Max(R, C) - 1);
        double w = 60 + step * (C - 1), h = 60 + step * (R - 1);
        double ox = (Px - w) / 2 + Margin, oy = (Px - h) / 2 + Margin;
        // Chess draws with the lighter line brush and every other style with the darker go-style
        // brush; this brush also outlines stones and icon parts.
        var line = chess ? LineB : GoLineB;

        if (tile)
        {
            // In tile style this rounded panel replaces grid lines entirely; its fill and border
            // brushes are built on each call.
            var wood = new Rectangle
            {
                Width = step * C + step * 0.16, Height = step * R + step * 0.16,
                RadiusX = step * 0.18, RadiusY = step * 0.18,
                Fill = Frozen(Color.FromRgb(0xF8, 0xE8, 0xD0)), Stroke = Frozen(Color.FromRgb(0xD8, 0xA9, 0x76)), StrokeThickness = 2
            };
            // The panel reaches half a step plus 0.08 step beyond the outer cell centres on each
            // side, which matches its width of step * C + 0.16 step, so every tile sits inside it.
            Canvas.SetLeft(wood, ox - step / 2 - step * 0.08); Canvas.SetTop(wood, oy - step / 2 - step * 0.08);
            canvas.Children.Add(wood);
        }
        else if (chess)
        {
            for (int c = 0; c < C; c++)
            {
                double x = ox + step * c;
                // Interior files stop at row 4 and restart at row 5, leaving the gap between those
                // rows open; the two edge files, and every file on boards of five rows or fewer,
                // get one unbroken line.
                if (c > 0 && c < C - 1 && R > 5)
                {
                    canvas.Children.Add(new Line { X1 = x, Y1 = oy, X2 = x, Y2 = oy + step * 4, Stroke = line, StrokeThickness = 1.6 });
                    canvas.Children.Add(new Line { X1 = x, Y1 = oy + step * 5, X2 = x, Y2 = oy + step * (R - 1), Stroke = line, StrokeThickness = 1.6 });
                }
                else canvas.Children.Add(new Line { X1 = x, Y1 = oy, X2 = x, Y2 = oy + step * (R - 1), Stroke = line, StrokeThickness = 1.6 });
            }
            for (int r = 0; r < R; r++)
            {
                double y = oy + step * r;
                canvas.Children.Add(new Line { X1 = ox, Y1 = y, X2 = ox + step * (C - 1), Y2 = y, Stroke = line, StrokeThickness = 1.6 });
            }
            // 中国象棋：九宫斜线 + 楚汉河界（行 4/5）
            if (R >= 10 && C >= 9)
            {
                // Palace diagonals are fixed to columns 3 to 5 and to rows 7 to 9 and 0 to 2, so
                // they assume the 10 by 9 layout and are drawn only when the board is at least
                // that big.
                canvas.Children.Add(new Line { X1 = ox + step * 3, Y1 = oy + step * 7, X2 = ox + step * 5, Y2 = oy + step * 9, Stroke = line, StrokeThickness = 1.2 });
                canvas.Children.Add(new Line { X1 = ox + step * 5, Y1 = oy + step * 7, X2 = ox + step * 3, Y2 = oy + step * 9, Stroke = line, StrokeThickness = 1.2 });
                canvas.Children.Add(new Line { X1 = ox + step * 3, Y1 = oy, X2 = ox + step * 5, Y2 = oy + step * 2, Stroke = line, StrokeThickness = 1.2 });
                canvas.Children.Add(new Line { X1 = ox + step * 5, Y1 = oy, X2 = ox + step * 3, Y2 = oy + step * 2, Stroke = line, StrokeThickness = 1.2 });
                // Each label box is two steps wide and one step tall; AddText centres the text
                // vertically inside it.
                AddText(canvas, "楚　河", ox + step * 3, oy + step * 4, step * 2, step, 16, LineB);
                AddText(canvas, "汉　界", ox + step * 4, oy + step * 5, step * 2, step, 16, LineB);
            }
        }
        else
        {
            for (int r = 0; r < R; r++)
            {
                double y = oy + step * r;
                canvas.Children.Add(new Line { X1 = ox, Y1 = y, X2 = ox + step * (C - 1), Y2 = y, Stroke = line, StrokeThickness = 1.6 });
            }
            for (int c = 0; c < C; c++)
            {
                double x = ox + step * c;
                canvas.Children.Add(new Line { X1 = x, Y1 = oy, X2 = x, Y2 = oy + step * (R - 1), Stroke = line, StrokeThickness = 1.6 });
            }
        }

        // Stone radius is 0.42 step, leaving a gap of 0.16 step between neighbouring stones; tile
        // icons use the same diameter.
        double rad = step * 0.42;
        for (int r = 0; r < R; r++)
        for (int c = 0; c < C; c++)
        {
            double x = ox + step * c, y = oy + step * r;
            // Indices beyond a short or ragged board or overlay row read as "", so looping over
            // Shape's padded size never indexes past an array.
            string v = board != null && r < board.Length && board[r] != null && c < board[r].Length ? board[r][c] : "";
            string ov = overlays != null && r < overlays.Length && overlays[r] != null && c < overlays[r].Length ? overlays[r][c] : "";

            if (!string.IsNullOrEmpty(ov))
            {
                // Names are matched as substrings, and when several appear the first in the order
                // ice, snow, vine, poison, cage, fur sets the colours; a non-empty value that
                // matches none gets the teal default.
                var mark = ov.Contains("ice"); var snow = ov.Contains("snow"); var vine = ov.Contains("vine"); var poison = ov.Contains("poison"); var fur = ov.Contains("fur"); var cage = ov.Contains("cage");
                // IsHitTestVisible false keeps the block from catching mouse input meant for the
                // point below it.
                var s = new Rectangle
                {
                    Width = step * 0.82, Height = step * 0.82, RadiusX = step * 0.16, RadiusY = step * 0.16,
                    Fill = Frozen(mark ? Color.FromArgb(0x78, 0x7A, 0xCD, 0xFF) : snow ? Color.FromArgb(0x96, 0xF0, 0xF8, 0xFF) : vine ? Color.FromArgb(0x78, 0x37, 0x96, 0x41) : poison ? Color.FromArgb(0x96, 0x6E, 0x2D, 0x9B) : cage ? Color.FromArgb(0x6E, 0x55, 0x55, 0x55) : fur ? Color.FromArgb(0x91, 0x82, 0x64, 0x3C) : Color.FromArgb(0x70, 0x53, 0xD6, 0xA4)),
                    Stroke = Frozen(mark ? Color.FromArgb(0xBE, 0x44, 0x96, 0xDC) : snow ? Color.FromArgb(0xD2, 0x78, 0xB4, 0xDC) : vine ? Color.FromArgb(0xD2, 0x23, 0x6E, 0x2D) : poison ? Color.FromArgb(0xDC, 0x50, 0x14, 0x7D) : cage ? Color.FromArgb(0xDC, 0x32, 0x32, 0x32) : fur ? Color.FromArgb(0xD2, 0x5F, 0x46, 0x28) : Color.FromArgb(0xB4, 0x2A, 0xA0, 0x7B)),
                    StrokeThickness = 2, IsHitTestVisible = false
                };
                // The block is 0.82 step wide, so offsetting by 0.41 step centres it on the point;
                // it is added before the stone so the stone stays on top.
                Canvas.SetLeft(s, x - step * 0.41); Canvas.SetTop(s, y - step * 0.41);
                canvas.Children.Add(s);
            }

            // Empty points get a small dot instead of a stone and skip the rest of the loop body;
            // the overlay block above is still drawn for them.
            if (Empty(v))
            {
                if (chess)
                {
                    var dot = new Ellipse { Width = 4, Height = 4, Fill = DotB };
                    Canvas.SetLeft(dot, x - 2); Canvas.SetTop(dot, y - 2);
                    canvas.Children.Add(dot);
                }
                else
                {
                    // Tile style also reaches this branch. Star points appear only on a 15 by 15
                    // board: the centre (7, 7) and the four points where rows and columns 3 and 11
                    // cross.
                    bool star = R == 15 && C == 15 && ((r == 7 && c == 7) || ((r == 3 || r == 11) && (c == 3 || c == 11)));
                    var dot = new Ellipse { Width = star ? 8 : 4.4, Height = star ? 8 : 4.4, Fill = star ? GoStarB : GoDotB };
                    Canvas.SetLeft(dot, x - (star ? 4 : 2.2)); Canvas.SetTop(dot, y - (star ? 4 : 2.2));
                    canvas.Children.Add(dot);
                }
                continue;
            }

            // 图例：石子颜色/形状/标签由 legend 查表（未知石："2" 为白，其余为黑）
            string glyph = ""; Legend? lg = null;
            Brush fill;
            // A legend hit supplies the glyph, colour and icon. Without one, "2" is white and
            // every other non-empty value is black, and lg stays null, so AddIconTile falls back
            // to its rainbow icon.
            if (legend != null && legend.TryGetValue(v, out var l)) { lg = l; glyph = l.Glyph; fill = BrushOf(l.Color); }
            else fill = v == "2" ? BrushOf("white") : BrushOf("black");
            if (tile) AddIconTile(canvas, x, y, rad * 2, lg, line);   // 图标块：按图例画图标，不写字形
            else
            {
                // The stone is centred by offsetting its top-left corner by the radius on both
                // axes.
                var stone = new Ellipse { Width = rad * 2, Height = rad * 2, Fill = fill, Stroke = line, StrokeThickness = 1.5 };
                Canvas.SetLeft(stone, x - rad); Canvas.SetTop(stone, y - rad);
                canvas.Children.Add(stone);
            }
            // Glyph text is written only on round stones, inside a one-step box centred on the
            // point, at font size 0.42 step.
            if (!tile && glyph.Length > 0) AddText(canvas, glyph, x - step / 2, y - step / 2, step, step, step * 0.42, GlyphB);
        }

        // 标记
        if (lastR >= 0 && lastC >= 0) AddRing(canvas, ox + step * lastC, oy + step * lastR, rad + 3, LastB, 3);
        // Rings are added after every cell so they sit above stones and overlays, and a negative
        // row or column hides a ring. The cursor ring is 2 pixels larger than the others, so it
        // still shows around them when all three share a cell.
        if (selR >= 0 && selC >= 0) AddRing(canvas, ox + step * selC, oy + step * selR, rad + 3, SelB, 3);
        if (cursorR >= 0 && cursorC >= 0) AddRing(canvas, ox + step * cursorC, oy + step * cursorR, rad + 5, CursorB, 2.5);
    }

    private static void AddRing(Canvas canvas, double cx, double cy, double r, Brush b, double thick)
    {
        // The transparent fill keeps only the outline visible over the stone below.
        var ring = new Ellipse { Width = r * 2, Height = r * 2, Stroke = b, StrokeThickness = thick, Fill = Brushes.Transparent };
        Canvas.SetLeft(ring, cx - r); Canvas.SetTop(ring, cy - r);
        canvas.Children.Add(ring);
    }

    /// <summary>图标块：按图例形状（缺省时按颜色）画一个卡通图标，再按字形加条纹或爆炸标记。</summary>
    private static void AddIconTile(Canvas canvas, double cx, double cy, double d, Legend? legend, Brush edge)
    {
        // With no legend the colour is "gray", which BrushOf turns into its dark grey default.
        string c = legend?.Color ?? "gray";
        string shape = legend?.Shape ?? "";
        // An empty shape is picked from the colour; white, black, rainbow, gray and unknown
        // colours all land on the rainbow icon.
        if (shape.Length == 0)
            shape = c switch { "red" => "otter", "yellow" => "turtle", "purple" => "crab", "blue" => "gull", "orange" => "starfish", "green" => "shell", _ => "rainbow" };
        Brush body = BrushOf(c);
        var shadow = Frozen(Color.FromArgb(0x2D, 0, 0, 0));
        var shine = Frozen(Color.FromArgb(0x64, 255, 255, 255));
        var leaf = Frozen(Color.FromRgb(0x4F, 0x9E, 0x4C));
        var brown = Frozen(Color.FromRgb(0x6D, 0x49, 0x2B));
        if (shape == "rainbow")
        {
            // 彩虹石：六色圆环
            var cols = new[] { Color.FromRgb(0xE5, 0x3E, 0x3E), Color.FromRgb(0xF1, 0xC4, 0x0F), Color.FromRgb(0x58, 0xB3, 0x68), Color.FromRgb(0x4C, 0x8B, 0xF5), Color.FromRgb(0x8E, 0x5C, 0xC7), Color.FromRgb(0xF2, 0x8C, 0x28) };
            // Six circles sit 0.21 d from the centre, 60 degrees apart. With i = 0 the angle is
            // -π/2, the top, and because screen y points down the rest follow clockwise.
            for (int i = 0; i < cols.Length; i++)
            {
                double a = 2 * Math.PI * i / cols.Length - Math.PI / 2;
                Ellipse(Math.Cos(a) * d * 0.21, Math.Sin(a) * d * 0.21, d * 0.31, d * 0.31, Frozen(cols[i]), 1);
            }
            Ellipse(0, 0, d * 0.24, d * 0.24, shine);
            // The early return skips the shadow, the shared highlight and the glyph stripes or
            // blast mark that every other shape gets.
            return;
        }
        // 底部阴影
        Ellipse(0, d * 0.34, d * 0.62, d * 0.14, shadow, 0);
        // Shapes after shell are reached only when a legend names them explicitly; any unknown
        // name falls to the default fruit.
        switch (shape)
        {
            case "otter":   // 水獭：尾巴 + 身体 + 头 + 耳朵 + 口鼻 + 眼鼻
                // Inside these cases Ellipse takes offsets already in pixels, multiplied by d
                // here, while Line and Polygon take fractions of d and scale them themselves.
                Line(0.23, 0.18, 0.43, 0.35, edge, 6);
                Ellipse(0, d * 0.12, d * 0.68, d * 0.5, body, 1.4);
                Ellipse(0, -d * 0.18, d * 0.55, d * 0.5, body, 1.4);
                Ellipse(-d * 0.22, -d * 0.38, d * 0.16, d * 0.16, body, 1); Ellipse(d * 0.22, -d * 0.38, d * 0.16, d * 0.16, body, 1);
                Ellipse(0, -d * 0.08, d * 0.28, d * 0.18, Frozen(Color.FromArgb(0x7D, 255, 255, 255)));
                Ellipse(-d * 0.12, -d * 0.23, d * 0.055, d * 0.065, Brushes.Black); Ellipse(d * 0.12, -d * 0.23, d * 0.055, d * 0.065, Brushes.Black);
                Ellipse(0, -d * 0.10, d * 0.07, d * 0.045, Brushes.Black);
                break;
            case "turtle":  // 海龟：四肢 + 龟壳 + 头 + 壳纹
                Ellipse(-d * 0.26, d * 0.28, d * 0.17, d * 0.13, body, 1); Ellipse(d * 0.26, d * 0.28, d * 0.17, d * 0.13, body, 1);
                Ellipse(-d * 0.31, d * 0.05, d * 0.16, d * 0.13, body, 1); Ellipse(d * 0.31, d * 0.05, d * 0.16, d * 0.13, body, 1);
                Ellipse(0, d * 0.02, d * 0.62, d * 0.52, body, 1.5); Ellipse(0, -d * 0.30, d * 0.26, d * 0.22, body, 1.2);
                Ellipse(0, d * 0.02, d * 0.38, d * 0.31, shine);
                Line(-0.24, -0.08, 0, -0.22, edge, 1.5); Line(0, -0.22, 0.24, -0.08, edge, 1.5);
                Line(-0.24, 0.18, 0, 0.05, edge, 1.5); Line(0, 0.05, 0.24, 0.18, edge, 1.5);
                Ellipse(-d * 0.07, -d * 0.33, d * 0.04, d * 0.05, Brushes.Black); Ellipse(d * 0.07, -d * 0.33, d * 0.04, d * 0.05, Brushes.Black);
                break;
            case "crab":    // 螃蟹：腿 + 身体 + 钳子 + 眼柄
                Line(-0.23, 0.06, -0.42, 0.22, edge, 3);
                Line(-0.18, 0.18, -0.34, 0.35, edge, 3);
                Line(0.23, 0.06, 0.42, 0.22, edge, 3);
                Line(0.18, 0.18, 0.34, 0.35, edge, 3);
                Ellipse(0, d * 0.10, d * 0.62, d * 0.38, body, 1.5);
                Ellipse(-d * 0.30, -d * 0.02, d * 0.22, d * 0.19, body, 1.2); Ellipse(d * 0.30, -d * 0.02, d * 0.22, d * 0.19, body, 1.2);
                Line(-0.10, -0.08, -0.18, -0.26, edge, 2);
                Line(0.10, -0.08, 0.18, -0.26, edge, 2);
                Ellipse(-d * 0.18, -d * 0.29, d * 0.06, d * 0.06, Brushes.Black); Ellipse(d * 0.18, -d * 0.29, d * 0.06, d * 0.06, Brushes.Black);
                break;
            case "gull":    // 海鸥：翅膀形鸟 + 橙尖嘴
                Polygon(Frozen(Color.FromArgb(0xBE, 255, 255, 255)), [(-0.05, 0.02), (-0.40, -0.18), (-0.25, 0.20)], stroke: 1);
                Polygon(Frozen(Color.FromArgb(0xBE, 255, 255, 255)), [(0.05, 0.02), (0.40, -0.18), (0.25, 0.20)], stroke: 1);
                Ellipse(0, d * 0.12, d * 0.45, d * 0.50, body, 1.3);
                Ellipse(0, -d * 0.22, d * 0.30, d * 0.29, body, 1.2);
                Polygon(Frozen(Color.FromRgb(0xF5, 0xB8, 0x35)), [(0.10, -0.25), (0.30, -0.20), (0.10, -0.15)], stroke: 1);
                Ellipse(-d * 0.06, -d * 0.26, d * 0.045, d * 0.05, Brushes.Black); Ellipse(d * 0.06, -d * 0.26, d * 0.045, d * 0.05, Brushes.Black);
                break;
            case "starfish": // 海星
                Polygon(body, [(0, -0.44), (0.11, -0.15), (0.42, -0.14), (0.18, 0.06), (0.27, 0.36),
                               (0, 0.20), (-0.27, 0.36), (-0.18, 0.06), (-0.42, -0.14), (-0.11, -0.15)], stroke: 1.4);
                Ellipse(-d * 0.10, -d * 0.07, d * 0.045, d * 0.05, Brushes.Black); Ellipse(d * 0.10, -d * 0.07, d * 0.045, d * 0.05, Brushes.Black);
                break;
            case "shell":   // 扇贝：贝壳 + 纹路
                Ellipse(0, d * 0.08, d * 0.76, d * 0.5, body, 1.5);
                // Five ribs fan out from the hinge at (0, 0.27 d) to points at y = -0.15 d, with x
                // running from -0.28 d to 0.28 d in steps of 0.14 d.
                for (int i = -2; i <= 2; i++) Line(0, 0.27, i * 0.14, -0.15, edge, 1.4);
                Ellipse(0, d * 0.32, d * 0.48, d * 0.11, Frozen(Color.FromArgb(0x64, 255, 255, 255)), 1);
                break;
            case "lemon":
                Ellipse(0, 0, d * 0.78, d * 0.55, body, 1.4); Ellipse(-d * 0.24, -d * 0.09, d * 0.2, d * 0.11, shine);
                break;
            case "grape":
                var pts = new[] { (0.0, -0.2), (-0.18, -0.04), (0.18, -0.04), (-0.1, 0.15), (0.12, 0.17), (0.0, 0.0) };
                // Six berries of 0.28 d; the centred one is added last, so it covers the inner
                // edges of the other five.
                foreach (var (px2, py2) in pts) Ellipse(d * px2, d * py2, d * 0.28, d * 0.28, body, 1);
                Ellipse(-d * 0.13, -d * 0.12, d * 0.07, d * 0.05, shine);
                break;
            case "blueberry":
                Ellipse(0, 0, d * 0.72, d * 0.72, body, 1.4);
                for (int i = -1; i <= 1; i++) Line(i * 0.08, -0.28, i * 0.08, -0.15, shine, 2);
                break;
            case "orange":
                Ellipse(0, 0, d * 0.76, d * 0.76, body, 1.4); Ellipse(0, -d * 0.30, d * 0.24, d * 0.1, leaf, 1);
                break;
            case "kiwi":
                Ellipse(0, 0, d * 0.78, d * 0.78, body, 1.4);
                Ellipse(0, 0, d * 0.52, d * 0.52, Frozen(Color.FromRgb(0xD8, 0xEE, 0x98)));
                // Eight seeds sit on a circle of radius 0.16 d, one every 45 degrees.
                for (int i = 0; i < 8; i++) { double a = 2 * Math.PI * i / 8; Ellipse(Math.Cos(a) * d * 0.16, Math.Sin(a) * d * 0.16, d * 0.035, d * 0.055, Brushes.Black); }
                break;
            case "bomb":
                Ellipse(0, d * 0.05, d * 0.72, d * 0.72, Frozen(Color.FromRgb(0x27, 0x2A, 0x31)), 1.6);
                // The fuse here and the stem in the default case add Line shapes directly in
                // absolute pixels, which gives the same result as calling the local Line with
                // fractions of d.
                canvas.Children.Add(new Line { X1 = cx + d * 0.18, Y1 = cy - d * 0.25, X2 = cx + d * 0.32, Y2 = cy - d * 0.46, Stroke = brown, StrokeThickness = 3 });
                Ellipse(d * 0.35, -d * 0.48, d * 0.16, d * 0.16, Frozen(Color.FromRgb(0xFF, 0xB3, 0x2E)));
                Ellipse(-d * 0.16, -d * 0.02, d * 0.12, d * 0.07, shine);
                break;
            default:        // 其余形状：圆果 + 果柄 + 叶
                Ellipse(0, 0, d * 0.76, d * 0.72, body, 1.4);
                canvas.Children.Add(new Line { X1 = cx, Y1 = cy - d * 0.31, X2 = cx + d * 0.04, Y2 = cy - d * 0.47, Stroke = brown, StrokeThickness = 3 });
                Ellipse(d * 0.18, -d * 0.41, d * 0.27, d * 0.12, leaf, 1);
                break;
        }
        // The highlight is added after every non-rainbow body, so it lies on top of it.
        Ellipse(-d * 0.17, -d * 0.2, d * 0.18, d * 0.1, shine);
        string lgGlyph = legend?.Glyph ?? "";
        // Only the first matching keyword is used: 横 gives two horizontal stripes at ±0.12 d, 竖
        // gives two vertical ones, and 爆 or 炸 gives a white ring with a label. The loop runs only
        // for s = -1 and 1.
        if (lgGlyph.Contains("横")) // 横冲直撞 —— 横条纹
            for (int s = -1; s <= 1; s += 2) canvas.Children.Add(new Line { X1 = cx - d * 0.28, Y1 = cy + s * d * 0.12, X2 = cx + d * 0.28, Y2 = cy + s * d * 0.12, Stroke = Brushes.White, StrokeThickness = 3 });
        else if (lgGlyph.Contains("竖"))
            for (int s = -1; s <= 1; s += 2) canvas.Children.Add(new Line { X1 = cx + s * d * 0.12, Y1 = cy - d * 0.28, X2 = cx + s * d * 0.12, Y2 = cy + d * 0.28, Stroke = Brushes.White, StrokeThickness = 3 });
        else if (lgGlyph.Contains("爆") || lgGlyph.Contains("炸"))
        { AddRing(canvas, cx, cy, d * 0.34, Brushes.White, 3); AddText(canvas, "爆", cx - d * 0.25, cy - d * 0.25, d * 0.5, d * 0.5, d * 0.22, Brushes.White); }

        // These local helpers capture cx, cy, d and edge; a stroke of 0 draws no outline, and any
        // positive stroke uses the edge brush.
        void Ellipse(double x, double y, double w, double h, Brush b, double stroke = 0)
        {
            var e = new Ellipse { Width = w, Height = h, Fill = b, Stroke = stroke > 0 ? edge : Brushes.Transparent, StrokeThickness = stroke };
            Canvas.SetLeft(e, cx + x - w / 2); Canvas.SetTop(e, cy + y - h / 2); canvas.Children.Add(e);
        }
        // Points are fractions of d relative to the tile centre, so (0, -0.44) lies 0.44 d above
        // it.
        void Polygon(Brush b, (double dx, double dy)[] points, double stroke = 0)
        {
            var poly = new System.Windows.Shapes.Polygon { Fill = b, Stroke = stroke > 0 ? edge : Brushes.Transparent, StrokeThickness = stroke };
            foreach (var (dx, dy) in points) poly.Points.Add(new Point(cx + dx * d, cy + dy * d));
            canvas.Children.Add(poly);
        }
        void Line(double x1, double y1, double x2, double y2, Brush b, double thick)
            => canvas.Children.Add(new Line { X1 = cx + x1 * d, Y1 = cy + y1 * d, X2 = cx + x2 * d, Y2 = cy + y2 * d, Stroke = b, StrokeThickness = thick });
    }

    private static void AddText(Canvas canvas, string text, double left, double top, double boxW, double boxH, double fontSize, Brush brush)
    {
        var tb = new TextBlock { Text = text, Foreground = brush, FontSize = fontSize, FontWeight = FontWeights.Bold, Width = boxW, TextAlignment = TextAlignment.Center };
        // Measuring sets DesiredSize before layout runs, and the vertical centring below needs it
        // because the block has not been arranged yet.
        tb.Measure(new Size(boxW, double.PositiveInfinity));
        // Top moves down by half the spare height. For a one-step box and a text height h it lands
        // at top + (step - h) / 2, and text taller than the box shifts up past top.
        Canvas.SetLeft(tb, left); Canvas.SetTop(tb, top + (boxH - tb.DesiredSize.Height) / 2);
        canvas.Children.Add(tb);
    }
}
