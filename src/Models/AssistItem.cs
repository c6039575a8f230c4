/*
 * Pairs a display name with a Material Design icon kind; both values are fixed at construction.
 */
using MaterialDesignThemes.Wpf;
namespace KensakuKun.Models
{
    public class AssistItem
    {
        public string Name { get; }
        public PackIconKind Icon { get; }

        public AssistItem(string name, PackIconKind icon)
        {
            Name = name;
            Icon = icon;
        }
    }
}
