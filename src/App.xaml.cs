using System.Windows;

namespace Stem_Splitter {
    public partial class App : Application {
    }
}
