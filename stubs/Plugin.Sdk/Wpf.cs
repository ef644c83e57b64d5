// Stand-in for the WPF part of the maker's plugin SDK (Plugin.Sdk.Wpf): the container, the admin check,
// the dialog service (notifications and diagnostics shown on the host stand-in's screen, view models in windows),
// the router screen and the theme resources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using TerminalMonitoring.Sdk.Models;

namespace Plugin.Sdk.Wpf
{
	public static class PluginContext
	{
		/// <summary>The plugin's container, set by the plugin's start.</summary>
		public static IContainer Container { get; set; }
	}
}

namespace Plugin.Sdk.Wpf.Enums
{
	public enum ProcessAttachingType
	{
		/// <summary>The dialog runs on its own window thread; the caller waits until it closes.</summary>
		AsynchronousWithClosingLogic
	}
}

namespace Plugin.Sdk.Wpf.Extensions
{
	public static class ViewManagerExtensions
	{
		/// <summary>Asks for a PIN; true when it belongs to an administrator.</summary>
		public static bool CheckAdminPermission(this IViewManager viewManager)
		{
			var pin = viewManager.ShowPinPopup("Введите пин-код администратора");
			if (pin == null)
				return false;
			try
			{
				var operations = Resto.Front.Api.PluginContext.Operations;
				return operations.GetUserByCredentials(operations.AuthenticateByPin(pin)).IsAdmin;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}

namespace Plugin.Sdk.Wpf.Interfaces
{
	public interface IDialogService
	{
		void ShowNotification(string title, string message, string buttonText);

		void ShowDiagnostics(string title, string message, string buttonText, Func<IEnumerable<DiagnosticItem>> getItems);

		/// <summary>Resolves the view model with the parameters and a new router screen, shows it in a window and returns when the window closes.</summary>
		void ShowDialog<TViewModel>(ProcessAttachingType attachingType, string title, params Parameter[] parameters) where TViewModel : IRoutableViewModel;
	}
}

namespace Plugin.Sdk.Wpf.Services
{
	using System.Reactive.Concurrency;
	using System.Windows;
	using System.Windows.Threading;
	using Plugin.Sdk.Wpf.Interfaces;
	using Plugin.Sdk.Wpf.ViewModels;

	/// <inheritdoc />
	public class DialogService : IDialogService
	{
		public void ShowNotification(string title, string message, string buttonText) => Show($"[dialog] {title}: {message} [{buttonText}]");

		public void ShowDiagnostics(string title, string message, string buttonText, Func<IEnumerable<DiagnosticItem>> getItems)
		{
			Show($"[dialog] {title} {message}");
			foreach (var item in getItems())
				Show($"[dialog]   {item.DiagnosticKey}: {(item.Success ? "OK" : "ошибка")} {item.Description}");
		}

		public void ShowDialog<TViewModel>(ProcessAttachingType attachingType, string title, params Parameter[] parameters) where TViewModel : IRoutableViewModel
		{
			Exception error = null;
			var thread = new Thread(() =>
			{
				try
				{
					ShowWindow<TViewModel>(title, parameters);
				}
				catch (Exception e)
				{
					error = e;
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			if (error != null)
				throw error;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ShowWindow<TViewModel>(string title, Parameter[] parameters) where TViewModel : IRoutableViewModel
		{
			// As ReactiveUI's WPF platform does for its UI thread: what is created here reports back on this window's thread.
			// A nested dialog blocks its parent, so the parent's scheduler comes back when this window closes.
			var previousScheduler = RxApp.MainThreadScheduler;
			RxApp.MainThreadScheduler = new DispatcherScheduler(Dispatcher.CurrentDispatcher);
			try
			{
				var screen = new AppRouterScreen();
				var viewModel = PluginContext.Container.Resolve<TViewModel>(parameters.Append(new TypedParameter(typeof(IScreen), screen)));
				screen.Router.Navigate.Execute(viewModel).Subscribe();
				screen.View.Title = title ?? string.Empty;
				// Shown without a modal loop, so hiding the window does not end it: its dispatcher runs until it is closed.
				screen.View.Closed += (sender, args) => ((Window)sender).Dispatcher.InvokeShutdown();
				screen.View.Show();
				Dispatcher.Run();
			}
			finally
			{
				RxApp.MainThreadScheduler = previousScheduler;
			}
		}

		private static void Show(string line)
		{
			if (Resto.Front.Api.PluginContext.Operations is FrontHost host)
				host.Show(line);
			else
				Console.WriteLine(line);
		}
	}

	/// <summary>Picks the dark or light resources for the plugin's windows.</summary>
	public abstract class ResourceService
	{
		/// <summary>The resources the windows opened from now on use.</summary>
		public static Uri Current { get; private set; }

		protected abstract bool IsDarkTheme { get; }

		public void Load() =>
			Current = new Uri($"/Stubs;component/Plugin.Sdk/Themes/{(IsDarkTheme ? "Dark" : "Light")}.xaml", UriKind.Relative);
	}
}

namespace Plugin.Sdk.Wpf.ViewModels
{
	using System.Windows;
	using System.Windows.Controls;
	using Plugin.Sdk.Wpf.Services;

	/// <summary>A router screen: its window shows the router's current view model through the view registered for it.</summary>
	public class AppRouterScreen : ReactiveObject, IScreen
	{
		private Window _view;

		public RoutingState Router { get; } = new RoutingState();

		public Window View => _view ??= CreateView();

		private Window CreateView()
		{
			var content = new ContentControl();
			var window = new Window { Content = content, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen };
			if (ResourceService.Current != null)
				window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = ResourceService.Current });
			window.SetResourceReference(Control.BackgroundProperty, "WindowBackground");
			window.SetResourceReference(Control.ForegroundProperty, "WindowForeground");
			Router.CurrentViewModel.Subscribe(viewModel =>
			{
				var view = viewModel == null ? null : ViewLocator.Current.ResolveView(viewModel);
				if (view != null)
					view.ViewModel = viewModel;
				content.Content = view;
			});
			return window;
		}
	}
}
