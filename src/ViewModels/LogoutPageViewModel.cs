/*
 * Two ways to end a session, both of which quit the app. Logout removes the stored user keys,
 * waits 3.5 seconds and pops to the root page before quitting. ChangeServer resets the displayed
 * client and user values, deletes the saved logo file and clears all secure storage. The action
 * field only records which path the caller chose.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LectorQRCyvotor.ViewModels
{
    public partial class LogoutPageViewModel : BaseViewModel
    {
        public enum ActionToPerform
        {
            Logout,
            ChangeServer
        }
        public ActionToPerform action;
        public LogoutPageViewModel(ActionToPerform action) { this.action = action; }
        /// <summary>
        /// Being async void, callers cannot await it or observe its exceptions; Quit runs only
        /// after the main-thread block completes.
        /// </summary>
        public async static void Logout()
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
       {
           SecureStorage.Default.Remove("UserDataString");
           SecureStorage.Default.Remove("UserNameString");
           SecureStorage.Default.Remove("UserNameToSee");
           await Task.Delay(3500);
           if (Shell.Current != null) await Shell.Current.Navigation.PopToRootAsync();
       });
            Application.Current.Quit();
        }
        public LogoutPageViewModel()
        {
        }

        /// <summary>
        /// Any exception is only logged, in which case Quit is skipped and IsLoading keeps its
        /// value.
        /// </summary>
        public async Task ChangeServer()
        {
            try
            {
                string imagePath = Path.Combine(FileSystem.AppDataDirectory, "ClientLogo");

                NombreCliente = "";
                LogoCliente = "escudo.png";
                NombreUsuario = "";
                Area = "";
                if (File.Exists(imagePath))
                {
                    File.Delete(imagePath);
                }
                // RemoveAll drops every stored key, not just the user keys that Logout removes.
                SecureStorage.Default.RemoveAll();

                await Task.Delay(1000);
                IsLoading = false;
                Application.Current.Quit();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al cambiar servidor: " + ex.Message);
            }


        }

    }
}
