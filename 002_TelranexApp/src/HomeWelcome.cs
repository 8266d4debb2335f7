using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Telranex.Core.Localization;

namespace Telranex.App;

// Calm empty state for the Home page: the first things somebody sees when they open the app should
// promise what the app does and look like a recording being heard.
internal sealed class HomeWelcome:Grid
{
    private readonly Border glow;
    private readonly List<ScaleTransform> bars=[];
    private bool active;
    private bool attached;
    private bool animating;

    public HomeWelcome()
    {
        Margin=new Thickness(22,12,22,18);
        MinHeight=130;
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});

        var title=new TextBlock
        {
            Text=Localized.T("Focus on the conversation.","Concentrati sulla conversazione."),
            FontSize=22,
            FontWeight=FontWeights.SemiBold,
            TextWrapping=TextWrapping.Wrap,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty,"TelranexInk");
        var text=new TextBlock
        {
            Text=Localized.T("Transcripts and summaries, without losing the thread.","Trascrizioni e riassunti, senza perdere il filo."),
            FontSize=14,
            TextWrapping=TextWrapping.Wrap,
            Margin=new Thickness(0,8,0,0),
        };
        text.SetResourceReference(TextBlock.ForegroundProperty,"TelranexMuted");
        Children.Add(new StackPanel
        {
            VerticalAlignment=VerticalAlignment.Center,
            Margin=new Thickness(0,0,18,0),
            Children={title,text},
        });

        // A still recording whose bars take their colour from the theme's resources.
        glow=new Border
        {
            Width=210,
            Height=142,
            Opacity=0.64,
            Background=new RadialGradientBrush(Color.FromArgb(78,127,134,250),Colors.Transparent),
        };
        var waveform=new StackPanel
        {
            Orientation=Orientation.Horizontal,
            HorizontalAlignment=HorizontalAlignment.Center,
            VerticalAlignment=VerticalAlignment.Center,
        };
        double[] heights=[8,14,24,36,54,71,88,77,61,47,33,21,12];
        foreach(double height in heights)
        {
            var scale=new ScaleTransform(1,.78);
            bars.Add(scale);
            var bar=new Border
            {
                Width=7,
                Height=height,
                CornerRadius=new CornerRadius(3.5),
                Margin=new Thickness(3,0,3,0),
                VerticalAlignment=VerticalAlignment.Center,
                Opacity=1-(.8*Math.Abs(bars.Count-7)/6),
                RenderTransform=scale,
                RenderTransformOrigin=new Point(.5,.5),
            };
            bar.SetResourceReference(Border.BackgroundProperty,"TelranexWaveformFill");
            waveform.Children.Add(bar);
        }
        var art=new Viewbox
        {
            Width=150,
            IsHitTestVisible=false,
            Child=new Grid
            {
                Width=172,
                Height=110,
                Children={glow,waveform},
            },
        };
        Grid.SetColumn(art,1);
        Children.Add(art);

        // Below 460 wide the art shrinks to 96 so the message keeps room to wrap; the Viewbox
        // scales the fixed 172x110 drawing to fit.
        SizeChanged+=(_,_)=>art.Width=ActualWidth<460?96:150;
        IsVisibleChanged+=(_,_)=>RefreshAnimation();
        Loaded+=(_,_)=>
        {
            attached=true;
            // SystemParameters raises a static event, so the handler is removed on Unload;
            // otherwise the event would keep this panel alive after it leaves the page.
            SystemParameters.StaticPropertyChanged+=OnSystemSettingChanged;
            RefreshAnimation();
        };
        Unloaded+=(_,_)=>
        {
            // Clearing attached before the refresh makes the refresh stop the animations.
            attached=false;
            SystemParameters.StaticPropertyChanged-=OnSystemSettingChanged;
            RefreshAnimation();
        };
    }

    /// <summary>
    /// The page calls this as it comes and goes from view, which IsVisible alone does not reflect.
    /// </summary>
    public void SetActive(bool value)
    {
        active=value;
        RefreshAnimation();
    }

    private void OnSystemSettingChanged(object? sender,PropertyChangedEventArgs args)
    {
        if(args.PropertyName is "ClientAreaAnimation" or "HighContrast")
        {
            RefreshAnimation();
        }
    }

    private void RefreshAnimation()
    {
        // The recording only breathes while it is meant to be there: attached, visible, the user has not
        // turned motion off, and the Home page is actually the one on screen.
        bool shouldAnimate=active&&attached&&IsVisible&&SystemParameters.ClientAreaAnimation&&!SystemParameters.HighContrast;
        // Returning when nothing changed keeps a running ripple from being restarted at its first
        // frame on every visibility or setting event.
        if(animating==shouldAnimate)
        {
            return;
        }

        animating=shouldAnimate;
        var duration=TimeSpan.FromSeconds(6.4);
        for(int index=0;index<bars.Count;index++)
        {
            // Each bar turns on the same ripple, a little behind its neighbour; explicit animations
            // always win over the transform's own value, falling back to it when the ripple stops.
            bars[index].BeginAnimation(ScaleTransform.ScaleYProperty,shouldAnimate
                ? new RippleAnimation(index*.46){Duration=duration,RepeatBehavior=RepeatBehavior.Forever}
                : null);
        }
        glow.BeginAnimation(OpacityProperty,shouldAnimate
            ? new DoubleAnimation(.46,.8,duration/2)
            {
                AutoReverse=true,
                RepeatBehavior=RepeatBehavior.Forever,
                EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut},
            }
            : null);
    }

    private sealed class RippleAnimation:DoubleAnimationBase
    {
        private readonly double phaseOffset;

        public RippleAnimation(double phaseOffset)
        {
            this.phaseOffset=phaseOffset;
        }

        /// <summary>
        /// Clones made by the animation system must carry the phase, or every copy would ripple in
        /// unison.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new RippleAnimation(phaseOffset);

        protected override double GetCurrentValueCore(double defaultOriginValue,double defaultDestinationValue,AnimationClock clock)
        {
            // A wave crest, not a pump: the height always returns to where the bar began, so the loop
            // never jumps at its seam.
            double angle=2*Math.PI*(clock.CurrentProgress??0)-phaseOffset;
            // With sines of ±.2 and ±.052 around .74, the scale stays roughly between .49 and .99,
            // so a bar never collapses or overshoots its set height.
            return .74+(.2*Math.Sin(angle))+(.052*Math.Sin((2*angle)+.7));
        }
    }
}
