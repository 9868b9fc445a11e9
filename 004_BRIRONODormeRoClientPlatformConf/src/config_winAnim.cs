/*
 * Runs short fade-and-slide storyboards on a named element. Fading out takes opacity from 1 to 0
 * over half a second while the margin slides from its current value to a 50-pixel top offset, then
 * hides the element. Fading in does the reverse, and when the element sits directly in a
 * StackPanel it hides the vertical scroll bar of the ScrollViewer holding that panel until the
 * storyboard completes. Both methods target the element by its Name within its window's name
 * scope.
 */
using System;
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;


namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    class config_winAnim
    {
        public static void FadeControlOut(FrameworkElement Target)
        {
            Target.Opacity=0;
            Target.Visibility = System.Windows.Visibility.Visible;
            Thickness ogMargin = Target.Margin;

            DoubleAnimation opanim =new DoubleAnimation();
            // FillBehavior.Stop releases the margin once the 0.25 s slide ends, so the element
            // snaps back to ogMargin, while the opacity animation keeps its default HoldEnd and
            // stays at 0.
            ThicknessAnimation slideanim = new ThicknessAnimation()
            {
                From = ogMargin,
                To = new Thickness(0, 50, 0, 0),
                AccelerationRatio = .2,
                FillBehavior = FillBehavior.Stop,
                DecelerationRatio = .8,
                Duration = new Duration(TimeSpan.FromSeconds(.25))
            };



            opanim.From = 1;
            opanim.To = 0;
            opanim.Duration = new Duration(TimeSpan.FromSeconds(.5));
            QuinticEase ease = new QuinticEase();
            ease.EasingMode = EasingMode.EaseOut;
            opanim.EasingFunction = ease;

            // Completed fires after the longest child, the 0.5 s fade, so the element is hidden
            // only once both animations have run.
            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(opanim);
            storyboard.Children.Add(slideanim);

           

            EndAnimEventArgs e = new EndAnimEventArgs();
            EventHandler animcomplete = delegate(object sender, EventArgs eventArgs)
            {
                // Hidden rather than Collapsed, so the faded element keeps its layout space.
                Target.Visibility = System.Windows.Visibility.Hidden;
                Console.WriteLine("FadeOut Process exited");
            };
            storyboard.Completed += animcomplete;

            Storyboard.SetTargetName(opanim, Target.Name);
            Storyboard.SetTargetName(slideanim, Target.Name);
            
            Storyboard.SetTargetProperty(opanim, new PropertyPath(FrameworkElement.OpacityProperty));
            Storyboard.SetTargetProperty(slideanim, new PropertyPath(FrameworkElement.MarginProperty));

            // The window is the containing object whose name scope resolves Target.Name for both
            // animations.
            storyboard.Begin(Window.GetWindow(Target));
        }

        public static void FadeControlIn(FrameworkElement Target)
        {
            ScrollViewer ParentScroller;
            
            // The check uses the exact type, so a StackPanel subclass is skipped. When it matches,
            // the panel's parent must be a ScrollViewer or the cast throws.
            if (Target.Parent.GetType() == typeof(StackPanel))
            {
                StackPanel TargParent = (StackPanel)Target.Parent;
                ParentScroller = (ScrollViewer)TargParent.Parent;
                ParentScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            }
            
            Target.Opacity = 0;
            Target.Visibility = System.Windows.Visibility.Visible;
            Thickness ogMargin = Target.Margin;

            DoubleAnimation opanim = new DoubleAnimation();
            // The slide starts from 0 on the left, right and bottom and 50 on the top, whatever
            // those sides are in ogMargin.
            ThicknessAnimation slideanim = new ThicknessAnimation()
            {
                From = new Thickness(0, 50, 0, 0),
                To = ogMargin,
                AccelerationRatio = .2,
                FillBehavior = FillBehavior.Stop,
                DecelerationRatio = .8,
                Duration = new Duration(TimeSpan.FromSeconds(.25))
            };



            opanim.From = 0;
            opanim.To = 1;
            opanim.Duration = new Duration(TimeSpan.FromSeconds(.5));
            QuinticEase ease = new QuinticEase();
            ease.EasingMode = EasingMode.EaseOut;
            opanim.EasingFunction = ease;

            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(opanim);
            storyboard.Children.Add(slideanim);


            EventHandler animComplete = delegate(object sender, EventArgs eventArgs)
            {
                // The parent is read again at completion, so the scroll bar returns to Auto only
                // if the element still sits directly in a StackPanel.
                if (Target.Parent.GetType() == typeof(StackPanel))
                {
                    StackPanel TargParent = (StackPanel)Target.Parent;
                    ParentScroller = (ScrollViewer)TargParent.Parent;
                    ParentScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
                Console.WriteLine("FadeIn Process exited");
            };
            
            storyboard.Completed += animComplete;

            Storyboard.SetTargetName(opanim, Target.Name);
            Storyboard.SetTargetName(slideanim, Target.Name);

            Storyboard.SetTargetProperty(opanim, new PropertyPath(FrameworkElement.OpacityProperty));
            Storyboard.SetTargetProperty(slideanim, new PropertyPath(FrameworkElement.MarginProperty));

            storyboard.Begin(Window.GetWindow(Target));
        }
    }

}
