// SCAFFOLD placeholder: replaced by the real code-behind.
using VideoForge.ViewModels;

namespace VideoForge.Views;

public partial class MuxTab : UserControl
{
    public MuxTab() { InitializeComponent(); }
    public void Initialize(MuxViewModel vm) { DataContext = vm; }
}
