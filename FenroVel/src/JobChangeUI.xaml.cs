/*
 * A WPFUIEditor whose layout is defined in paired XAML markup.
 */
using Matrox.DesignAssistant.UI.Configuration;

namespace FenroVel
{
    public partial class JobChangeStepUIEditor : WPFUIEditor
    {
        public JobChangeStepUIEditor()
        {
            // Without this, XAML-declared controls stay null.
            InitializeComponent();
        }
    }
}
