/*
 * Backs the login form: it checks that all three fields are filled, asks the API service to sign
 * in and raises LoginSucceeded on success. On failure it puts a user-facing message in
 * ErrorMessage, and IsLoading is true only while the call runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http;
using aldeZa.Services.Api;

namespace aldeZa.ViewModels;

public partial class LoginViewModel(ApiService api) : ObservableObject
{
    [ObservableProperty] private string _serverUrl = "";
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isLoading;

    public event Action? LoginSucceeded;

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Whitespace-only input counts as empty, so no request is sent.
        if (string.IsNullOrWhiteSpace(ServerUrl) || string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Tutti i campi sono obbligatori";
            return;
        }

        ErrorMessage = "";
        IsLoading = true;

        try
        {
            // The URL and username are trimmed, but the password is passed exactly as typed.
            await api.LoginAsync(ServerUrl.Trim(), Username.Trim(), Password);
            LoginSucceeded?.Invoke();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
        {
            // A 503 response shows the exception text unchanged.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            var msg = ex.Message;
            // Status codes are found by searching the message text, so any message containing
            // "401" counts as bad credentials. Unmatched messages are cut to their first 80
            // characters.
            if (msg.Contains("401") || msg.Contains("403"))
                ErrorMessage = "Credenziali non valide";
            else if (msg.Contains("connection", StringComparison.OrdinalIgnoreCase))
                ErrorMessage = "Impossibile raggiungere il server";
            else
                ErrorMessage = $"Errore: {(msg.Length > 80 ? msg[..80] : msg)}";
        }
        finally
        {
            // This runs on every exit path, so the loading state never stays stuck.
            IsLoading = false;
        }
    }
}
