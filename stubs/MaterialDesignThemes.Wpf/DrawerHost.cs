// Stand-in for MaterialDesignThemes' DrawerHost: shows LeftDrawerContent over the left side of
// its content while IsLeftDrawerOpen; CloseDrawerCommand closes the open drawer.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    public class DrawerHost : ContentControl
    {
        public static readonly RoutedCommand CloseDrawerCommand = new RoutedCommand(nameof(CloseDrawerCommand), typeof(DrawerHost));

        public static readonly DependencyProperty LeftDrawerContentProperty = DependencyProperty.Register(
            nameof(LeftDrawerContent), typeof(object), typeof(DrawerHost), new PropertyMetadata(null));

        public static readonly DependencyProperty IsLeftDrawerOpenProperty = DependencyProperty.Register(
            nameof(IsLeftDrawerOpen), typeof(bool), typeof(DrawerHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static DrawerHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DrawerHost), new FrameworkPropertyMetadata(typeof(DrawerHost)));
            // Ignores the command parameter and only closes the left drawer, whereas the library's
            // DrawerHost also has top, right and bottom drawers and takes a Dock parameter.
            CommandManager.RegisterClassCommandBinding(typeof(DrawerHost), new CommandBinding(CloseDrawerCommand,
                (s, e) => ((DrawerHost)s).IsLeftDrawerOpen = false,
                (s, e) => e.CanExecute = ((DrawerHost)s).IsLeftDrawerOpen));
        }

        public object? LeftDrawerContent
        {
            get => GetValue(LeftDrawerContentProperty);
            set => SetValue(LeftDrawerContentProperty, value);
        }

        public bool IsLeftDrawerOpen
        {
            get => (bool)GetValue(IsLeftDrawerOpenProperty);
            set => SetValue(IsLeftDrawerOpenProperty, value);
        }
    }
}
