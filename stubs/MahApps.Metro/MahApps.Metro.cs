// Stand-in for the MahApps.Metro package, which no registry here serves. App.xaml.cs has
// "using MahApps.Metro.Controls;" but uses nothing from it, so the namespace alone is enough.
namespace MahApps.Metro.Controls {
}
