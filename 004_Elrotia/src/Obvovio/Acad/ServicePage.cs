using System.Windows;
using System.Windows.Controls;
using Obvovio.Core.Support;
using Obvovio.Ui;

namespace Obvovio.Acad;

/// <summary>
/// The common palette page of panels and services: every section with its state (a click makes it current), then the
/// service entries (<see cref="PalettePages.AddService"/>) by group; an entry with a state is a check box.
/// </summary>
internal sealed class ServicePage : ScrollViewer
{
    public ServicePage()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Fill();
        Sections.Subscribe(_ => Dispatcher.BeginInvoke(Fill));
        Sections.SubscribeLocks(() => Dispatcher.BeginInvoke(Fill));
    }

    void Fill()
    {
        var st = new StackPanel { Margin = new Thickness(14) };
        foreach (string id in Sections.Ids)
        {
            var b = new Button { Content = Sections.Title(id) + (Sections.Locked(id) ? " 🔒" : ""), ToolTip = Sections.Description(id),
                HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4), FontWeight = id == Sections.Current ? FontWeights.SemiBold : FontWeights.Normal };
            b.Click += (_, _) => SectionRibbon.Pick(id);
            st.Children.Add(b);
        }
        foreach (var group in PalettePages.Service("").GroupBy(s => s["group"] as string ?? ""))
        {
            st.Children.Add(new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) });
            foreach (var s in group)
            {
                var act = (Action)s["act"]!;
                string title = s["title"] as string ?? "", note = s["note"] as string ?? "";
                if (s.TryGetValue("isOn", out var o) && o is Func<bool> isOn)
                {
                    var c = new CheckBox { Content = title, ToolTip = note, IsChecked = isOn(), Margin = new Thickness(0, 0, 0, 4) };
                    c.Click += (_, _) => { act(); c.IsChecked = isOn(); };
                    st.Children.Add(c);
                }
                else
                {
                    var b = new Button { Content = title, ToolTip = note, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4) };
                    b.Click += (_, _) => act();
                    st.Children.Add(b);
                }
            }
        }
        Content = st;
    }
}
