namespace OptiControl;

/// <summary>
/// Pixel grid for drawing a crosshair pattern: the left button paints with the pen, the right one
/// erases. Transparent cells show a checkerboard and green lines mark the centre.
/// </summary>
internal sealed class CrosshairPixelEditor : Control
{
    private int[] pixels = new int[32 * 32];
    private int gridWidth = 32, gridHeight = 32, cellSize = 10;

    public int GridWidth => gridWidth;
    public int GridHeight => gridHeight;
    public int CellSize => cellSize;
    /// <summary>
    /// False: the pen paints white at opacity PenA, so the overlay's RGBA mask colours it. True:
    /// the pen paints the exact colour (PenR, PenG, PenB, PenA).
    /// </summary>
    public bool UseRgbaPen { get; set; }
    public int PenR { get; set; }
    public int PenG { get; set; } = 255;
    public int PenB { get; set; }
    public int PenA { get; set; } = 255;

    /// <summary>Cell under the cursor and its colour after any painting.</summary>
    public event Action<int, int, Color>? CursorMoved;
    /// <summary>Raised after every change of the pattern (paint, erase, clear, resize, load).</summary>
    public event Action? PixelsChanged;

    public CrosshairPixelEditor()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Margin = new Padding(0, 6, 12, 6);
        Cursor = Cursors.Cross;
        TabStop = false;
        AccessibleRole = AccessibleRole.Graphic;
        AccessibleName = "Edytor wzoru celownika";
        AccessibleDescription = "Lewy przycisk myszy rysuje piórem, prawy wymazuje.";
        FitSize();
    }

    private Color PenColor => UseRgbaPen
        ? Color.FromArgb(Math.Clamp(PenA, 0, 255), Math.Clamp(PenR, 0, 255), Math.Clamp(PenG, 0, 255), Math.Clamp(PenB, 0, 255))
        : Color.FromArgb(Math.Clamp(PenA, 0, 255), 255, 255, 255);

    /// <summary>A square grid of size × size; the pattern stays centred and what falls outside is cropped.</summary>
    public void SetGridSize(int size)
    {
        if (size < 1) throw new ArgumentOutOfRangeException(nameof(size), "Rozmiar siatki musi być dodatni.");
        var next = new int[size * size];
        // Negative offsets when shrinking: 32 → 16 drops source columns 0–7 and 24–31.
        int offsetX = (size - gridWidth) / 2, offsetY = (size - gridHeight) / 2;
        for (int y = 0; y < gridHeight; y++)
            for (int x = 0; x < gridWidth; x++)
            {
                int nx = x + offsetX, ny = y + offsetY;
                if (nx >= 0 && ny >= 0 && nx < size && ny < size) next[ny * size + nx] = pixels[y * gridWidth + x];
            }
        pixels = next; gridWidth = gridHeight = size;
        FitSize(); Changed();
    }

    public void SetCellSize(int size)
    {
        if (size < 1) throw new ArgumentOutOfRangeException(nameof(size), "Powiększenie musi być dodatnie.");
        cellSize = size;
        FitSize(); Invalidate();
    }

    /// <summary>Opens a copy of the pattern for editing; the sight itself is not changed.</summary>
    public void LoadSight(CrosshairSight sight)
    {
        if (sight.Width < 1 || sight.Height < 1 || sight.Pixels.Length != sight.Width * sight.Height)
            throw new InvalidDataException("Wzór celownika ma niepoprawny rozmiar: " + sight.Name);
        pixels = (int[])sight.Pixels.Clone(); gridWidth = sight.Width; gridHeight = sight.Height;
        FitSize(); Changed();
    }

    public void ClearCanvas() { Array.Clear(pixels, 0, pixels.Length); Changed(); }

    public Color GetPixel(int x, int y) => Color.FromArgb(pixels[Index(x, y)]);

    public void SetPixel(int x, int y, Color color) { pixels[Index(x, y)] = color.ToArgb(); Changed(); }

    public CrosshairSight ExportSight(string name) =>
        new() { Name = name, Width = gridWidth, Height = gridHeight, Pixels = (int[])pixels.Clone() };

    private int Index(int x, int y)
    {
        if (x < 0 || y < 0 || x >= gridWidth || y >= gridHeight) throw new ArgumentOutOfRangeException(nameof(x), "Punkt poza siatką.");
        return y * gridWidth + x;
    }

    private void Changed() { Invalidate(); PixelsChanged?.Invoke(); }

    private void FitSize() => Size = new Size(gridWidth * cellSize + 1, gridHeight * cellSize + 1);

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); PaintAt(e); }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); PaintAt(e); }

    private void PaintAt(MouseEventArgs e)
    {
        int x = e.X / cellSize, y = e.Y / cellSize;
        if (e.X < 0 || e.Y < 0 || x >= gridWidth || y >= gridHeight) return;
        int index = y * gridWidth + x;
        int value = e.Button == MouseButtons.Left ? PenColor.ToArgb() : e.Button == MouseButtons.Right ? 0 : pixels[index];
        if (value != pixels[index]) { pixels[index] = value; Changed(); }
        CursorMoved?.Invoke(x, y, Color.FromArgb(pixels[index]));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Color.FromArgb(18, 20, 26));
        using var dark = new SolidBrush(Color.FromArgb(35, 38, 46));
        using var light = new SolidBrush(Color.FromArgb(28, 30, 37));
        using var cell = new SolidBrush(Color.Transparent);
        for (int y = 0; y < gridHeight; y++)
            for (int x = 0; x < gridWidth; x++)
            {
                var rect = new Rectangle(x * cellSize, y * cellSize, cellSize, cellSize);
                if (!rect.IntersectsWith(e.ClipRectangle)) continue;
                // The checkerboard stays visible under translucent pixels.
                g.FillRectangle((x + y) % 2 == 0 ? dark : light, rect);
                int argb = pixels[y * gridWidth + x];
                if (((argb >> 24) & 255) == 0) continue;
                cell.Color = Color.FromArgb(argb);
                g.FillRectangle(cell, rect);
            }
        if (cellSize >= 4)
        {
            using var line = new Pen(Color.FromArgb(40, 255, 255, 255));
            for (int x = 0; x <= gridWidth; x++) g.DrawLine(line, x * cellSize, 0, x * cellSize, gridHeight * cellSize);
            for (int y = 0; y <= gridHeight; y++) g.DrawLine(line, 0, y * cellSize, gridWidth * cellSize, y * cellSize);
        }
        using var axis = new Pen(Color.FromArgb(160, 34, 197, 94));
        g.DrawLine(axis, gridWidth * cellSize / 2, 0, gridWidth * cellSize / 2, gridHeight * cellSize);
        g.DrawLine(axis, 0, gridHeight * cellSize / 2, gridWidth * cellSize, gridHeight * cellSize / 2);
    }
}
