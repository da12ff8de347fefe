global using System.Windows.Automation;
global using ApplicationIcon = System.Drawing.Icon;
global using Point = System.Windows.Point;

global using Window = System.Windows.Window;


global using Xaml = System.Windows.Markup.XamlReader;

global using Application = System.Windows.Application;
global using Clipboard = System.Windows.Clipboard;
global using ComponentResourceKey = System.Windows.ComponentResourceKey;
global using Media = System.Windows.Media;
global using MessageBox = System.Windows.MessageBox;
global using MessageBoxButton = System.Windows.MessageBoxButton;
global using MessageBoxResult = System.Windows.MessageBoxResult;
global using WindowState = System.Windows.WindowState;
global using WpfBrush = System.Windows.Media.Brush;
global using WpfColor = System.Windows.Media.Color;
global using WpfColorConverter = System.Windows.Media.ColorConverter;
global using WpfGeometry = System.Windows.Media.Geometry;
global using WpfImage = System.Windows.Controls.Image;
global using WpfKey = System.Windows.Input.Key;
global using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
global using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
global using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
global using WpfOrientation = System.Windows.Controls.Orientation;
global using WpfShape = System.Windows.Shapes.Shape;
global using GridLength = System.Windows.GridLength;
global using HorizontalAlignment = System.Windows.HorizontalAlignment;
global using MediaAnimation = System.Windows.Media.Animation;
global using MouseButton = System.Windows.Input.MouseButton;
global using TextAlignment = System.Windows.TextAlignment;
global using Thickness = System.Windows.Thickness;
global using VerticalAlignment = System.Windows.VerticalAlignment;
global using Visibility = System.Windows.Visibility;
