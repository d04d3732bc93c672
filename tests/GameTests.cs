/*
 * Starts the game under util-linux script, so it runs in a pseudo-terminal, and a background
 * thread cuts its output into frames. A frame is the rows between a line holding '┌' and a line
 * holding '┘'; only the text between the first and last '│' of each row is kept. Game keeps a
 * cursor, seen, into the shared frame list, guarded by a lock on that list. WaitFor moves the
 * cursor past every frame it checks, and Now first skips to the end, so each check reads only
 * frames drawn after it began. The tests press keys and then wait for boards that the key should
 * lead to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Plays the built game in a pseudo-terminal made by util-linux script: keys go to its standard
/// input, and every frame it draws is read back as 20 rows of 10 cells.
/// </summary>
public class GameTests
{
    sealed class Game : IDisposable
    {
        readonly Process process;
        readonly List<string[]> frames = new List<string[]>();
        List<string> rows;
        int seen;

        public Game()
        {
            // script takes -q for quiet, -f to flush output at once, -e to return the child's exit
            // code and -c to run the command, with /dev/null as the typescript file, so only the
            // game's output reaches the pipe.
            var info = new ProcessStartInfo("script")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.ArgumentList.Add("-qfec");
            info.ArgumentList.Add($"dotnet \"{Path.Combine(AppContext.BaseDirectory, "Blocks.dll")}\"");
            info.ArgumentList.Add("/dev/null");
            info.Environment["TERM"] = "xterm";
            process = Process.Start(info);
            // Its own thread, as the thread pool can leave a callback waiting for most of a second
            // while the tests keep it busy, and the frames would come in late.
            new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    Read(line);
                }
            }) { IsBackground = true }.Start();
        }

        void Read(string line)
        {
            lock (frames)
            {
                // A top border starts a new frame and drops any rows of a frame that never closed.
                if (line.Contains('┌'))
                {
                    rows = new List<string>();
                }
                else if (line.Contains('┘') && rows != null)
                {
                    frames.Add(rows.ToArray());
                    rows = null;
                }
                else if (rows != null && line.IndexOf('│') < line.LastIndexOf('│'))
                {
                    int start = line.IndexOf('│') + 1;
                    rows.Add(line.Substring(start, line.LastIndexOf('│') - start));
                }
            }
        }

        /// <summary>
        /// Each key is flushed alone and followed by a pause of gap milliseconds, so the game sees
        /// separate presses; a gap of 0 sends keys as close together as the pipe allows.
        /// </summary>
        public void Press(string keys, int gap = 120)
        {
            foreach (char key in keys)
            {
                process.StandardInput.Write(key);
                process.StandardInput.Flush();
                Thread.Sleep(gap);
            }
        }

        public bool Running => !process.HasExited;

        // The first frame drawn from now on that matches.
        public string[] WaitFor(Func<string[], bool> match, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                lock (frames)
                {
                    // Frames that don't match are passed over for good, because the cursor moves
                    // past them too.
                    for (; seen < frames.Count; seen++)
                    {
                        if (match(frames[seen]))
                        {
                            // The post-increment moves past the returned frame, so a later WaitFor
                            // cannot return it again.
                            return frames[seen++];
                        }
                    }
                }
                // Fails at once if the game has exited, rather than waiting out the whole timeout.
                Assert.True(Running, "the game has ended");
                Thread.Sleep(10);
            }
            throw new TimeoutException("no such frame was drawn");
        }

        // The next frame drawn, which shows the game as it is now.
        public List<(int X, int Y)> Now()
        {
            lock (frames)
            {
                // Moving the cursor to the end makes frames already drawn count as stale.
                seen = frames.Count;
            }
            return Cells(WaitFor(f => true));
        }

        // Throws pieces away until the one at the top is the wanted one.
        public List<(int X, int Y)> Spawn(Func<List<(int X, int Y)>, bool> wanted) =>
            PressUntil(" ", c => wanted(c.Where(d => d.Y < 10).ToList()));

        // Presses the key until the board shows what it should lead to.
        public List<(int X, int Y)> PressUntil(string key, Func<List<(int X, int Y)>, bool> done)
        {
            // Each try reads a fresh frame before pressing, so the key is pressed again only while
            // the board still falls short; after 100 presses the test fails.
            for (int tries = 0; tries < 100; tries++)
            {
                var cells = Now();
                if (done(cells))
                {
                    return cells;
                }
                Press(key);
            }
            throw new TimeoutException($"'{key}' did not lead to the expected board");
        }

        public void Dispose()
        {
            // The game runs as a child of script, so the whole tree is killed, not just script.
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Each cell takes two characters, and a cell is filled when its first character is '['. For
    /// example, the row "  []" gives the cell (1, y), and a 20-character row gives x from 0 to 9.
    /// </summary>
    static List<(int X, int Y)> Cells(string[] frame)
    {
        var cells = new List<(int X, int Y)>();
        for (int y = 0; y < frame.Length; y++)
        {
            for (int x = 0; 2 * x < frame[y].Length; x++)
            {
                if (frame[y][2 * x] == '[')
                {
                    cells.Add((x, y));
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// Returns (width, height) of the bounding box; a flat line at columns 3 to 6 of one row gives
    /// (4, 1).
    /// </summary>
    static (int, int) Box(List<(int X, int Y)> cells) =>
        (cells.Max(c => c.X) - cells.Min(c => c.X) + 1, cells.Max(c => c.Y) - cells.Min(c => c.Y) + 1);

    static IEnumerable<int> Row(List<(int X, int Y)> cells, int y) => cells.Where(c => c.Y == y).Select(c => c.X).OrderBy(x => x);

    /// <summary>
    /// A flat line must start at column 3, its place when it appears, so a line that has already
    /// moved does not match.
    /// </summary>
    static bool IsFlatLine(List<(int X, int Y)> piece) => piece.Count == 4 && Box(piece) == (4, 1) && piece.Min(c => c.X) == 3;

    static bool IsSquare(List<(int X, int Y)> piece) => piece.Count == 4 && Box(piece) == (2, 2);

    [Fact]
    public void PieceStartsAtTheTopAndFalls()
    {
        using var game = new Game();
        var first = game.WaitFor(f => true);
        Assert.Equal(20, first.Length);
        Assert.All(first, row => Assert.Equal(20, row.Length));
        var piece = Cells(first);
        Assert.Equal(4, piece.Count);
        Assert.True(piece.Max(c => c.Y) <= 2);

        // Waits for the top to be at least two rows lower, then checks that the whole shape has
        // moved straight down by the same drop.
        var lower = Cells(game.WaitFor(f => Cells(f).Min(c => c.Y) > piece.Min(c => c.Y) + 1));
        int drop = lower.Min(c => c.Y) - piece.Min(c => c.Y);
        Assert.Equal(piece.Select(c => (c.X, c.Y + drop)).OrderBy(c => c), lower.OrderBy(c => c));
    }

    [Fact]
    public void PieceMovesToBothWallsAndStops()
    {
        using var game = new Game();
        game.WaitFor(f => true);
        game.PressUntil("a", c => c.Min(d => d.X) == 0);
        game.Press("aa");
        var cells = game.Now();
        Assert.Equal(4, cells.Count);
        Assert.Equal(0, cells.Min(c => c.X));

        game.PressUntil("d", c => c.Max(d => d.X) == 9);
        game.Press("dd");
        cells = game.Now();
        Assert.Equal(4, cells.Count);
        Assert.Equal(9, cells.Max(c => c.X));

        game.Spawn(IsFlatLine);
        game.Press("w");
        // Four cells in column 8 above row 12 are the turned line standing one column from the
        // right wall.
        game.PressUntil("d", c => c.Count(d => d.X == 8 && d.Y < 12) == 4);
        // A turn next to the wall and a right move sent with no gap must still leave the flat line
        // against the wall, at columns 6 to 9.
        game.Press("wd", 0);
        cells = Cells(game.WaitFor(f => Cells(f).Where(c => c.Y < 12).Select(c => c.Y).Distinct().Count() == 1));
        Assert.Equal(new[] { 6, 7, 8, 9 }, Row(cells, cells.Min(c => c.Y)));
    }

    [Fact]
    public void TurnSwapsWidthAndHeight()
    {
        using var game = new Game();
        var (width, height) = Box(game.Spawn(p => !IsSquare(p)));
        game.Press("w");
        game.WaitFor(f => Cells(f).Count == 4 && Box(Cells(f)) == (height, width));

        game.Spawn(IsFlatLine);
        // Drops the line to row 14 or lower, then waits for row 17, where a standing line of four
        // rows cannot fit above the floor.
        game.PressUntil("s", c => c.All(d => d.Y >= 14));
        game.WaitFor(f => Cells(f).All(d => d.Y == 17));
        // Turning and dropping at once there must still end with the line settled and a new piece
        // shown, eight cells in all.
        game.Press("ws", 0);
        game.WaitFor(f => Cells(f).Count == 8);
    }

    [Fact]
    public void DownMovesThePieceAndItSettlesOnTheFloor()
    {
        using var game = new Game();
        var piece = Cells(game.WaitFor(f => true));
        game.Press("sssss");
        Assert.True(game.Now().Min(c => c.Y) - piece.Min(c => c.Y) >= 5);

        // Eight cells, four in the bottom two rows and four in the top half, mean the piece has
        // settled and a new one has appeared.
        var cells = game.PressUntil("s", c => c.Count == 8 && c.Count(d => d.Y >= 18) == 4 && c.Count(d => d.Y < 10) == 4);
        Assert.Contains(19, cells.Select(c => c.Y));
    }

    [Fact]
    public void ManyQuickDownPressesSettleThePieceInsideTheBoard()
    {
        using var game = new Game();
        game.WaitFor(f => true);
        game.Press(new string('s', 40), 5);
        Thread.Sleep(1000);
        var cells = game.Now();
        Assert.True(game.Running);
        // A count that is a multiple of four means no piece is drawn half placed.
        Assert.Equal(0, cells.Count % 4);
        Assert.Contains(19, cells.Select(c => c.Y));
    }

    [Fact]
    public void TurnIntoSettledBlocksIsRefused()
    {
        using var game = new Game();
        game.Spawn(IsFlatLine);
        game.Press("w");
        // The first line stands in column 4, rows 16 to 19; the second stands in column 5.
        game.PressUntil("s", c => c.Count == 8 && c.Count(d => d.X == 4 && d.Y >= 16) == 4);
        game.Spawn(IsFlatLine);
        game.Press("wd");
        game.PressUntil("s", c => c.Any(d => d.X == 5 && d.Y >= 17));
        game.WaitFor(f => Cells(f).Any(d => d.X == 5 && d.Y >= 18));
        // Turning the second line flat would overlap column 4, so the turn must be refused and the
        // line settle upright beside the first.
        game.Press("w");
        var cells = game.WaitFor(f => Cells(f).Any(c => c.Y < 10));
        var settled = Cells(cells).Where(c => c.Y >= 10).OrderBy(c => c);
        Assert.Equal(new[] { 4, 5 }.SelectMany(x => new[] { 16, 17, 18, 19 }.Select(y => (x, y))), settled);
    }

    [Fact]
    public void SpaceBringsANewPieceAndNothingSettles()
    {
        using var game = new Game();
        game.WaitFor(f => Cells(f).Min(c => c.Y) >= 5);
        game.Press(" ");
        var cells = game.Now();
        Assert.Equal(4, cells.Count);
        Assert.True(cells.Min(c => c.Y) <= 2);
    }

    [Fact]
    public void FullRowIsCleared()
    {
        using var game = new Game();
        game.Spawn(IsFlatLine);
        game.PressUntil("a", c => c.Min(d => d.X) == 0);
        // Each time, the count of 8 or 12 shows that the next piece has appeared above the settled
        // ones.
        game.PressUntil("s", c => Row(c, 19).SequenceEqual(new[] { 0, 1, 2, 3 }) && c.Count == 8);
        game.Spawn(IsFlatLine);
        game.PressUntil("d", c => c.Max(d => d.X) == 9);
        game.PressUntil("s", c => Row(c, 19).SequenceEqual(new[] { 0, 1, 2, 3, 6, 7, 8, 9 }) && c.Count == 12);
        game.Spawn(IsSquare);
        // The square fills columns 4 and 5 of row 19, which clears it; its upper half moves down
        // to row 19, leaving two cells at the bottom.
        var cells = game.PressUntil("s", c => c.Count(d => d.Y >= 10) == 2);
        Assert.Equal(new[] { 4, 5 }, Row(cells, 19));
    }
}
