// Stand-in for the NinjaTrader platform (NinjaTrader.Gui): the Control Center and the window and
// menu base classes. They need WPF, which does not run here.
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace NinjaTrader.Gui
{
	public class ControlCenter : Window
	{
		public DependencyObject FindFirst(string name)
		{
			return LogicalTreeHelper.FindLogicalNode(this, name);
		}
	}
}

namespace NinjaTrader.Gui.Tools
{
	public class NTWindow : Window
	{
		public string Caption
		{
			get { return Title; }
			set { Title = value; }
		}
	}

	public class NTMenuItem : MenuItem
	{
	}

	public interface IWorkspacePersistence
	{
		WorkspaceOptions WorkspaceOptions { get; set; }
		void Restore(XDocument document, XElement element);
		void Save(XDocument document, XElement element);
	}

	public sealed class WorkspaceOptions
	{
		public WorkspaceOptions(string id, IWorkspacePersistence window)
		{
		}
	}
}
