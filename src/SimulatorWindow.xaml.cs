using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;

namespace Brimerel.MIP.Platform.Simulator
{
    public class SimulatorWindow : Window
    {
        private bool _contentLoaded;

        public SimulatorWindow()
        {
            InitializeComponent();
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!_contentLoaded) {
                _contentLoaded = true;
                var resourceLocater = new Uri("/MIP.Platform.Simulator;component/simulatorwindow.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocater);
            }
        }
    }
}
