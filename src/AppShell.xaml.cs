/*
 * Shell subclass whose constructor only builds the layout declared in its paired XAML markup.
 */
using LectorQRCyvotor.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using LectorQRCyvotor.Services;
using CommunityToolkit.Mvvm.Messaging;

namespace LectorQRCyvotor;

public partial class AppShell : Shell
{
    
    public AppShell()
	{
        
        // Creates the XAML-declared content, so shell members aren't available before this call.
        InitializeComponent();        
    }
}
