/*
 * Builds in code the visual template for the settings window's tab control. The result is a
 * two-column grid with a fixed 220-pixel sidebar and a star-sized column that takes the remaining
 * width. The sidebar holds a title above the tab-header presenter, and the second column shows the
 * selected tab's content. Build_2 returns that tree, and Build_3 returns an empty vertical
 * StackPanel. The two named parts are registered in the caller's name scope so the templated
 * control can find its header presenter and content host.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Layout;

namespace RalneRo.Host.Session;

public partial class ParametresWindow : Window
{
    private partial class XamlClosure_4
    {
        public static object? Build_2(IServiceProvider? a)
        {
            // With no service provider or no name-scope service, nameScope is null. The Register
            // calls below are then skipped, and the parts cannot be found by name.
            INameScope? nameScope = a?.GetService(typeof(INameScope)) as INameScope;

            Grid grid = new Grid();
            grid.BeginInit();
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(220.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
            };

            Border barreLaterale = new Border();
            barreLaterale.BeginInit();
            grid.Children.Add(barreLaterale);
            // These resource bindings at Template priority follow the Surface and Bordure
            // resources, so a change to those resources restyles the sidebar. A local value set on
            // the control would take precedence over them.
            barreLaterale.Bind(Border.BackgroundProperty, barreLaterale.GetResourceObservable("Surface"), BindingPriority.Template);
            barreLaterale.Bind(Border.BorderBrushProperty, barreLaterale.GetResourceObservable("Bordure"), BindingPriority.Template);
            // Only the right edge is 1 pixel thick, which draws the divider between the sidebar
            // and the content.
            barreLaterale.SetValue(Border.BorderThicknessProperty, new Thickness(0.0, 0.0, 1.0, 0.0), BindingPriority.Template);
            barreLaterale.SetValue(Decorator.PaddingProperty, new Thickness(12.0, 18.0, 12.0, 18.0), BindingPriority.Template);

            DockPanel dockPanel = new DockPanel();
            dockPanel.BeginInit();
            barreLaterale.Child = dockPanel;

            TextBlock titre = new TextBlock();
            titre.BeginInit();
            dockPanel.Children.Add(titre);
            titre.SetValue(DockPanel.DockProperty, Dock.Top, BindingPriority.Template);
            titre.SetValue(TextBlock.TextProperty, "PARAMÈTRES", BindingPriority.Template);
            titre.Classes.Add("etiquette");
            titre.SetValue(Layoutable.MarginProperty, new Thickness(12.0, 0.0, 0.0, 10.0), BindingPriority.Template);
            titre.EndInit();

            ItemsPresenter itemsPresenter = new ItemsPresenter();
            itemsPresenter.BeginInit();
            dockPanel.Children.Add(itemsPresenter);
            itemsPresenter.Name = "PART_ItemsPresenter";
            nameScope?.Register("PART_ItemsPresenter", itemsPresenter);
            // TemplateBinding ties this presenter's panel to the owning ItemsControl's ItemsPanel,
            // so the header layout follows whatever panel the control specifies.
            itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
            itemsPresenter.EndInit();

            dockPanel.EndInit();
            barreLaterale.EndInit();

            ContentPresenter contentPresenter = new ContentPresenter();
            contentPresenter.BeginInit();
            grid.Children.Add(contentPresenter);
            contentPresenter.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            contentPresenter.Name = "PART_SelectedContentHost";
            nameScope?.Register("PART_SelectedContentHost", contentPresenter);
            // Both the content and its template track the TabControl's selection, so switching
            // tabs swaps what appears in this column.
            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TabControl.SelectedContentProperty));
            contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(TabControl.SelectedContentTemplateProperty));
            contentPresenter.EndInit();

            // The root ends its initialization last, after every child has ended its own.
            grid.EndInit();
            return grid;
        }

        public static object? Build_3(IServiceProvider? a)
        {
            StackPanel panel = new StackPanel();
            panel.BeginInit();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
            panel.EndInit();
            return panel;
        }
    }
}
