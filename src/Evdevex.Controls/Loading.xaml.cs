/*
 * Animates five dots, ell0 to ell4, that start evenly spaced on y = 40 at x 21, 43, 65, 87 and
 * 109. A System.Timers.Timer fires every 44 ms on a worker thread and reads and moves the
 * geometries through Dispatcher.Invoke, carrying Direction between ticks. ell0 walks to the right
 * end while each dot it reaches swings back one slot along an arc above the line. Then ell0 walks
 * back and the dots swing forward below the line. Visibility changes reset the layout and start or
 * stop the timer.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Timers;

namespace Evdevex.Controls;
/// <summary>
/// Loading.xaml 的互動邏輯
/// </summary>
public partial class Loading : UserControl
{
    /// <summary>
    /// True while ell0 travels right; flipped at either end of its walk.
    /// </summary>
    private bool Direction = true;
    private System.Timers.Timer Timer;
    public Loading()
    {
        InitializeComponent();
    }
    private void Path_Initialized(object sender, EventArgs e)
    {
        // Runs on Initialized, and UserControl_IsVisibleChanged relies on Timer existing by then.
        // The lock keeps a tick from running while another is still in progress, since Elapsed can
        // be raised on several pool threads.
        Timer = new System.Timers.Timer() { Interval = 44 };
        Timer.Elapsed += (o, args) => { lock (Timer) Timer_Elapsed(o, args); };
        Timer.AutoReset = true;
        Timer.Enabled = true;
    }

    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (Direction)
        {
            double x = 0;
            Dispatcher.Invoke(() =>
            {
                x = ell0.Center.X;
            });
            // Step size in pixels rises then falls along the walk: x = 30 gives 9/11 + 1 = 1,
            // raised to 2; x = 54 gives 4; x = 76 gives 6, folded to 9 − 6 = 3; x = 98 gives 8,
            // folded to 1, raised to 2.
            int v = (int)(x - 21) / 11 + 1;
            if (v > 4)
            {
                v = 9 - v;
            }
            if (v < 2)
            {
                v = 2;
            }
            var x2 = x + v;
            double x1;
            EllipseGeometry ellipse;
            // The slot ell0 is in picks the dot being passed and its mirror sum. Once ell0 passes
            // the next slot, that dot snaps to the slot ell0 started from, and the next tick uses
            // the following dot.
            if (x >= 21 && x < 43)
            {
                x1 = 64;
                if (x2 >= 43)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ell1.Center = new Point(21, 40);
                        ell0.Center = new Point(x2, 40);
                    });
                    return;
                }

                ellipse = ell1;
            }
            else if (x >= 43 && x < 65)
            {
                x1 = 108;
                if (x2 >= 65)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ell2.Center = new Point(43, 40);
                        ell0.Center = new Point(x2, 40);
                    });
                    return;
                }

                ellipse = ell2;
            }
            else if (x >= 65 && x < 87)
            {
                x1 = 152;
                if (x2 >= 87)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ell3.Center = new Point(65, 40);
                        ell0.Center = new Point(x2, 40);
                    });
                    return;
                }

                ellipse = ell3;
            }
            else
            {
                x1 = 196;
                // At the right end ell0 stops at 109, ell4 lands on 87 and the walk reverses.
                if (x2 >= 109)
                {
                    Direction = false;
                    Dispatcher.Invoke(() =>
                    {
                        ell0.Center = new Point(109, 40);
                        ell4.Center = new Point(87, 40);
                    });
                    return;
                }

                ellipse = ell4;
            }

            // x1 becomes the mirror of x2 about the midpoint of the two slots, e.g. 64 − x2
            // mirrors about 32. y1 lifts the passed dot by the circle height for their gap: x = 30
            // gives x2 = 32 and x1 = 32, so the gap is 0 and y1 = 40 − 20 = 20.
            x1 -= x2;
            var y1 = Math.Pow(20, 2) - Math.Pow(x1 - x2, 2);
            y1 = 40 - Math.Sqrt(y1);

            Dispatcher.Invoke(() =>
            {
                ell0.Center = new Point(x2, 40);
                ellipse.Center = new Point(x1, y1);
            });
        }
        else
        {
            double x = 0;
            Dispatcher.Invoke(() =>
            {
                x = ell0.Center.X;
            });
            int v = (int)(x - 21) / 11 + 1;
            if (v > 4)
            {
                v = 9 - v;
            }
            if (v < 2)
            {
                v = 2;
            }
            // Backward walk: same speed profile, but ell0 moves left and each dot it passes swings
            // forward.
            var x2 = x - v;
            double x1;
            EllipseGeometry ell;
            if (x < 43)
            {
                x1 = 64;
                if (x2 <= 21)
                {
                    Direction = true;
                    Dispatcher.Invoke(() =>
                      {
                          ell1.Center = new Point(43, 40);
                          ell0.Center = new Point(21, 40);
                      });
                    return;
                }

                ell = ell1;
            }
            else if (x > 43 && x <= 65)
            {
                x1 = 108;
                if (x2 <= 43)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ell2.Center = new Point(65, 40);
                        ell0.Center = new Point(x2, 40);
                    });
                    return;
                }

                ell = ell2;
            }
            else if (x >= 65 && x < 87)
            {
                x1 = 152;
                if (x2 <= 65)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ell3.Center = new Point(87, 40);
                        ell0.Center = new Point(x2, 40);
                    });
                    return;
                }

                ell = ell3;
            }
            else
            {
                x1 = 196;
                if (x2 <= 87)
                {
                    Dispatcher.Invoke(() =>
                     {
                         ell4.Center = new Point(109, 40);
                         ell0.Center = new Point(x2, 40);
                     });
                    return;
                }

                ell = ell4;
            }

            x1 -= x2;
            var y1 = Math.Pow(20, 2) - Math.Pow(x1 - x2, 2);
            // Adding the root puts the arc below the line on the way back.
            y1 = 40 + Math.Sqrt(y1);

            Dispatcher.Invoke(() =>
            {
                ell0.Center = new Point(x2, 40);
                ell.Center = new Point(x1, y1);
            });
        }
    }

    /// <summary>
    /// Each time the control becomes visible, all five dots return to their home slots and the walk
    /// restarts rightwards; hiding the control stops the timer.
    /// </summary>
    private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            ell0.Center = new Point(21, 40);
            ell1.Center = new Point(43, 40);
            ell2.Center = new Point(65, 40);
            ell3.Center = new Point(87, 40);
            ell4.Center = new Point(109, 40);
            Direction = true;
            Timer.Start();
        }
        else
        {
            Timer.Stop();
        }
    }
}
