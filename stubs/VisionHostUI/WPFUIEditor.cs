// Stand-in for the vision host's step editor base: the WPF control a step's editor derives from.
using System.Windows.Controls;

namespace Matrox.DesignAssistant.UI.Configuration
{
    public class WPFUIEditor : UserControl
    {
    }
}
