/*
 * Declares an empty observable view model with no properties or commands of its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using aldeZa.Models;
using aldeZa.Services;
using aldeZa.Services.Api;

namespace aldeZa.ViewModels;

public class DashboardViewModel : ObservableObject
{
}
