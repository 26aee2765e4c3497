/*
 * Holds client, server address, SQL login and user login strings as observable properties for data
 * binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;

namespace LectorQRCyvotor.Models;
public partial class ServerModel : ObservableObject
{
    /// <summary>
    /// The generator drops the leading underscore, so _clientName becomes ClientName; it is the
    /// only nullable field.
    /// </summary>
    [ObservableProperty]
    string? _clientName;
    [ObservableProperty]
    string _serverIP;
    [ObservableProperty]
    string _sqlUser;
    [ObservableProperty]
    string _sqlPassword;
    [ObservableProperty]
    string _userName;
    [ObservableProperty]
    string _password;
}
