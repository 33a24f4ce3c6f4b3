using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;

namespace Brimerel.MIP.Platform.Simulator
{
    public class SimulatorApplication : Application
    {
        public SimulatorApplication()
        {
            InitializeComponent();
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            StartupUri = new System.Uri("SimulatorWindow.xaml", System.UriKind.Relative);
            if (!_contentLoaded) {
                _contentLoaded = true;
                var resourceLocater = new System.Uri("/MIP.Platform.Simulator;component/application/simulatorapplication.xaml", System.UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocater);
            }
        }
        private bool _contentLoaded;
    }
}
