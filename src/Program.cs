/*
 * Runs a falling-block game in the console on a 10-column, 20-row board. The main thread waits for
 * keys and, under a lock, records a turn or sideways request, drops the piece a row, or swaps in a
 * new piece. A background thread ticks every 50 ms: it draws the board, applies pending requests,
 * and after at least four ticks drops the piece one row. A piece is kept as a centre x, y and a
 * turn dir, and one of seven builder functions, picked at random per piece, turns these into the
 * four cells in Shape. When a piece can't fall, it is stamped into the board, full rows are
 * removed and a new piece starts near the top.
 */
using System;
using System.Linq;
using System.Threading;

/// <summary>
/// The board lives in Place, indexed [column, row], with row 0 at the top and y growing downward.
/// Input runs on the main thread and the falling loop on a background thread, both sharing the
/// locals below under stateLock.
/// </summary>
class Program
{
    /// <summary>
    /// Never returns: it starts the tick thread and then reads keys forever. The game logic lives
    /// in the local functions below, which share Main's locals as captured variables.
    /// </summary>
    private static void Main(string[] args)
    {
        // Centre cell of the falling piece as column and row; the builders place the other three
        // cells around it.
        int x = 0;
        int y = 0;
        // Turn of the piece, 0 to 3, which each builder reads as one of four orientations.
        int dir = 0;
        // Pending sideways request: 0 none, 1 left, 2 right.
        int move = 0;

        // deska is the column count (10) and vyska the row count (20); all bounds checks and the
        // drawing read these.
        var velikost = (deska: 10, vyska: 20);
        // Cells of the falling piece as (column, row). Some builders write into this array and
        // others replace it, which works because every local function reads the captured variable.
        var Shape = new (int, int)[4];
        (int, int)[] TShape = new (int, int)[Shape.Length];

        var Place = new bool[velikost.deska, velikost.vyska];

        // Set by the key thread once a turn has passed its test; rotate on the tick thread applies
        // it and clears it.
        bool dirp = false;

        var stateLock = new object();

        // Index into AS of the current piece kind; it stays -1 until the tick thread's first
        // newShape.
        int chS = -1;

        Random rand = new Random();

        // 0 je prostredni ostatni okolo
        Action<int, int, int>[] AS = new Action<int, int, int>[] { Dsymetricky, Dasymetricky1, Dasymetricky2, Dcterc, Dblesk, Dblesk2, Dsymetricky2 };

        // The tick thread's first act is newShape, which picks the first piece.
        var backgroundThread = new Thread(stateUpdate);
        backgroundThread.Start();
        while (true)
        {
            // ReadKey(true) blocks without echoing the key, and it runs before the lock is taken,
            // so the tick thread keeps running while no key is pressed.
            ConsoleKey vstup = Console.ReadKey(true).Key;
            Monitor.Enter(stateLock);
            if (vstup == ConsoleKey.W || vstup == ConsoleKey.UpArrow)
            {
                // The test only records a request; the turn itself happens on the next tick in
                // rotate.
                if (canRotate())
                {
                    dirp = true;
                }
            }
            else if (vstup == ConsoleKey.D || vstup == ConsoleKey.RightArrow)
            {
                // TShape is the current piece moved one column right. move_side builds it again from
                // the position at that tick, tests it and moves the piece only if the test passes.
                for (int idx = 0; idx < Shape.Length; idx++)
                {
                    TShape[idx].Item1 = Shape[idx].Item1 + 1;
                    TShape[idx].Item2 = Shape[idx].Item2;
                }
                move = 2;
            }
            else if (vstup == ConsoleKey.S || vstup == ConsoleKey.DownArrow)
            {
                // Drops the piece one row at once, on top of the regular fall; if it can't drop,
                // it lands and a new piece starts.
                s();
            }
            else if (vstup == ConsoleKey.A || vstup == ConsoleKey.LeftArrow)
            {
                for (int idx = 0; idx < Shape.Length; idx++)
                {
                    TShape[idx].Item1 = Shape[idx].Item1 - 1;
                    TShape[idx].Item2 = Shape[idx].Item2;
                }
                move = 1;
            }
            else if (vstup == ConsoleKey.Spacebar)
            {
                // Replaces the falling piece with a new random one at the start position without
                // landing it on the board.
                newShape();
            }
            Monitor.Exit(stateLock);
        }

        void newShape()
        {
            // With y = 1, cells built at y - 1 fall in row 0, so a new piece fits inside the
            // board.
            x = 4; y = 1; dir = 0;
            // Next(0, AS.Length) gives 0 to 6, one of the seven builders.
            chS = rand.Next(0, AS.Length);
        }

        void redraw()
        {
            // Rewrites Shape from the current x, y and dir; callers run this before reading Shape
            // so it matches the latest moves.
            AS[chS](x, y, dir);
        }

        // Returns true only when every cell lies between the side walls, above the floor and on an
        // empty square. For example, cell (10, 5) fails, because columns run 0 to 9.
        bool possit((int,int)[]Shape1)
        {
            foreach (var item in Shape1)
            {
                if ((item.Item1 >= velikost.deska) || (item.Item1 < 0))
                {
                    return false;
                }
                if (item.Item2 >= velikost.vyska)
                {
                    return false;
                }
                if(Place[item.Item1, item.Item2])
                {
                    return false;
                }
            }
            return true;
        }

        // Three cells in a line with Shape[1] at (x, y), plus a fourth off one end. At d = 0 with
        // x = 4, y = 1, the cells are (5,1), (4,1), (3,1) and (5,0), the last one above the right
        // end.
        void Dsymetricky(int x, int y, int d)
        {
            if (d == 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x - i + 1, y);
                }
                Shape[3] = (x + 1, y - 1);
            }
            else if (d == 1)
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x, y - i + 1);
                }
                Shape[3] = (x + 1, y + 1);
            }
            else if (d == 2)
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x - i + 1, y);
                }
                Shape[3] = (x - 1, y + 1);
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x, y - i + 1);
                }
                Shape[3] = (x - 1, y - 1);
            }
        }

        // Four cells in a straight line that starts one cell behind the centre, so the turn isn't
        // about a fixed cell. At x = 4, d = 0 covers columns 3 to 6, while d = 2 covers 5 down to
        // 2.
        void Dasymetricky1(int x, int y, int d)
        {
            if (d == 0)
            {
                for (int i = 0; i < 4; i++)
                {
                    Shape[i] = (x - 1 + i, y);
                }
            }
            else if (d == 1)
            {
                for (int i = 0; i < 4; i++)
                {
                    Shape[i] = (x, y - 1 + i);
                }
            }
            else if (d == 2)
            {
                for (int i = 0; i < 4; i++)
                {
                    Shape[i] = (x + 1 - i, y);
                }
            }
            else
            {
                for (int i = 0; i < 4; i++)
                {
                    Shape[i] = (x, y + 1 - i);
                }
            }
        }

        // Three in a line, with the fourth cell beside the middle one: above it at d = 0, right of
        // it at 1, below at 2, left at 3.
        void Dasymetricky2(int x, int y, int d)
        {
            if (d == 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x - i + 1, y);
                }
                Shape[3] = (x, y - 1);
            }
            else if (d == 1)
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x, y - i + 1);
                }
                Shape[3] = (x + 1, y);
            }
            else if (d == 2)
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x - i + 1, y);
                }
                Shape[3] = (x, y + 1);
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x, y - i + 1);
                }
                Shape[3] = (x - 1, y);
            }
        }

        // A two-by-two block with (x, y) as its top-left cell. It ignores d, so a turn changes
        // nothing.
        void Dcterc(int x, int y, int d)
        {
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    Shape[i*2+ j] = (x + i, y + j);
                }
            }
        }

        // Replaces Shape with a new array, and a d outside 0 to 3 leaves it as it was. At d = 0
        // the upper pair sits one column right of the lower pair.
        void Dblesk(int x, int y, int d)
        {
            if (d == 0)
            {
                Shape = new (int, int)[] { (x + 1, y - 1), (x, y - 1), (x, y), (x - 1, y) };
            }
            else if (d == 1)
            {
                Shape = new (int, int)[] { (x + 1, y + 1), (x + 1, y), (x, y), (x, y - 1) };
            }
            else if (d == 2)
            {
                Shape = new (int, int)[] { (x - 1, y + 1), (x, y + 1), (x, y), (x + 1, y) };
            }
            else if (d == 3)
            {
                Shape = new (int, int)[] { (x - 1, y - 1), (x - 1, y), (x, y), (x, y + 1) };
            }
        }

        // Mirror of Dblesk: at d = 0 the upper pair is at columns x - 1 and x, and the lower pair
        // at x and x + 1.
        void Dblesk2(int x, int y, int d)
        {
            if (d == 0)
            {
                Shape = new (int, int)[] { (x - 1, y - 1), (x, y - 1), (x, y), (x + 1, y) };
            }
            else if (d == 1)
            {
                Shape = new (int, int)[] { (x + 1, y - 1), (x + 1, y), (x, y), (x, y + 1) };
            }
            else if (d == 2)
            {
                Shape = new (int, int)[] { (x + 1, y + 1), (x, y + 1), (x, y), (x - 1, y) };
            }
            else if (d == 3)
            {
                Shape = new (int, int)[] { (x - 1, y + 1), (x - 1, y), (x, y), (x, y - 1) };
            }
        }

        // Like Dsymetricky, but the fourth cell is off the other end: at d = 0 it is (x - 1, y -
        // 1), above the left end.
        void Dsymetricky2(int x, int y, int d)
        {
            if (d == 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x - i + 1, y);
                }
                Shape[3] = (x - 1, y - 1);
            }
            else if (d == 1)
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x, y - i + 1);
                }
                Shape[3] = (x + 1, y - 1);
            }
            else if (d == 2)
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x - i + 1, y);
                }
                Shape[3] = (x + 1, y + 1);
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    Shape[i] = (x, y - i + 1);
                }
                Shape[3] = (x - 1, y + 1);
            }
        }

        // Builds the whole frame as one string and writes it after Console.Clear. Each square is
        // two characters wide, so the 10 columns take 20 characters between the borders.
        void canvas()
        {
            string canvasString = "";
            canvasString += "\t\t┌";
            for (int i = 0; i < velikost.deska; i++)
            {
                canvasString += "──";
            }
            canvasString += "┐\n";
            for (int yidx = 0; yidx < velikost.vyska; yidx++)
            {
                canvasString += "\t\t│";
                for (int xidx = 0; xidx < velikost.deska; xidx++)
                {
                    if (Place[xidx, yidx])
                    {
                        canvasString += "[]";
                    }
                    else
                    {
                        canvasString += "  ";
                    }
                    for (int idx = 0; idx < Shape.Length; idx++)
                    {
                        if (Shape[idx].Item1 == xidx && Shape[idx].Item2 == yidx)
                        {
                            // Removes the two characters just written for this square, so a piece
                            // cell replaces them instead of adding a column.
                            canvasString = canvasString.Substring(0, canvasString.Count() - 2);
                            canvasString += "[]";
                        }
                    }
                }
                canvasString += "│\n";
            }
            canvasString += "\t\t└";
            for (int i = 0; i < velikost.deska; i++)
            {
                canvasString += "──";
            }
            canvasString += "┘";
            Console.Clear();
            Console.WriteLine(canvasString);
        }

        // Moves the piece down a row when the cells below are free. Otherwise the cells just built
        // are set in Place, full rows are removed, and a new piece starts.
        void s()
        {
            redraw();
            var test = new (int, int)[Shape.Length];
            for (int idx = 0; idx < Shape.Length; idx++)
            {
                test[idx].Item1 = Shape[idx].Item1;
                test[idx].Item2 = Shape[idx].Item2 + 1;
            }
            if (possit(test))
            {
                // Only y changes here; Shape catches up at the next redraw.
                y++;
            }
            else
            {
                foreach (var item in Shape)
                {
                    Place[item.Item1, item.Item2] = true;
                }
                delPlace();
                newShape();
            }
        }

        // Scans the rows from the bottom up. Each full row is removed by copying every row above
        // it down by one, and row 0 is emptied. The outer loop repeats the scan
        // velikost.vyska times, so rows that fill after a shift are also cleared.
        void delPlace()
        {
            for (int idx = 0; idx < velikost.vyska; idx++)
            {
                for (int yidx = velikost.vyska - 1; yidx >= 0; yidx--)
                {
                    bool corr = true;
                    for (int xidx = 0; xidx < velikost.deska; xidx++)
                    {
                        if (Place[xidx, yidx] == false)
                        {
                            corr = false;
                        }
                    }
                    if (corr == true)
                    {
                        // If rows 18 and 19 are both full, clearing 19 moves the old row 18 into
                        // 19. The scan then goes on at row 18, which now holds old row 17, so the
                        // next outer pass clears the moved row.
                        for (int i = yidx; i >= 0; i--)
                        {
                            for (int j = 0; j < velikost.deska; j++)
                            {
                                // The i > 0 test empties row 0, since nothing lies above it, and
                                // keeps row -1 from being read.
                                Place[j, i] = i > 0 && Place[j, i - 1];
                            }
                        }
                    }
                }
            }
        }

        // Builds the next orientation into Shape, checks it against every side of the board and the
        // settled blocks, and puts the cells of the current orientation back.
        bool canRotate()
        {
            // ToArray copies the cells, so the restore works whether the builder writes into Shape
            // or replaces it.
            var test = Shape.ToArray();
            // (dir + 1) % 4 wraps turn 3 back to 0. Unlike possit, the check below also rejects
            // rows above 0.
            AS[chS](x, y, (dir + 1) % 4);

            foreach (var item in Shape)
            {
                if (item.Item1 >= velikost.deska || item.Item1 < 0 || item.Item2 >= velikost.vyska || item.Item2 < 0 || Place[item.Item1, item.Item2])
                {
                    Shape = test;
                    return false;
                }
            }
            Shape = test;
            return true;
        }

        void rotate()
        {
            // The turn is tested again, as the piece may have moved since the key was read.
            if (dirp && canRotate())
            {
                // Steps 0, 1, 2, 3 and then back to 0, the same wrap that canRotate tests.
                if (dir < 3)
                {
                    dir++;
                }
                else
                {
                    dir = 0;
                }
            }
            dirp = false;
        }

        void move_side()
        {
            // Applies a pending sideways move only when the shifted cells are free, and clears the
            // request either way. The shifted cells are built from the current position and turn.
            redraw();
            for (int idx = 0; idx < Shape.Length; idx++)
            {
                // For move 0 the cells are shifted right, but neither branch below acts on them.
                TShape[idx].Item1 = Shape[idx].Item1 + (move == 1 ? -1 : 1);
                TShape[idx].Item2 = Shape[idx].Item2;
            }
            if (move == 1 && possit(TShape))
            {
                x--;
            }
            else if (move == 2 && possit(TShape))
            {
                x++;
            }
            move = 0;
        }

        // With no input, the inner loop runs four ticks of about 50 ms each before s drops the
        // piece, so it falls one row about every 200 ms plus drawing time.
        void stateUpdate()
        {
            int i = 0;
            newShape();

            while (true)
            {
                // A pending move or turn keeps the loop ticking past four, so input delays the
                // next drop.
                while (move != 0 || dirp || i < 4)
                {
                    Monitor.Enter(stateLock);
                    // redraw runs before canvas so the frame shows the current x, y and dir.
                    // rotate runs before move_side, whose own redraw then uses the new turn.
                    redraw();
                    canvas();
                    rotate();
                    move_side();
                    Monitor.Exit(stateLock);
                    // Sleeping after Exit lets the key thread take the lock between ticks.
                    Thread.Sleep(50);
                    i++;
                }
                Monitor.Enter(stateLock);
                s();
                Monitor.Exit(stateLock);
                i = 0;
            }
        }
    }
}
