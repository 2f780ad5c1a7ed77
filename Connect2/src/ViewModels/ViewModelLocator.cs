/*
 * Exposes the application's view models to XAML bindings by resolving them from MvvmLight's
 * SimpleIoc container, which the static constructor fills with the models, services and view
 * models. SimpleIoc builds each registered type on its first request and returns that same
 * instance afterwards, filling constructor arguments from the other registrations.
 */
using Connect2.Foundation.Metrics;
using Connect2.Models;
using Connect2.Models.Core;
using Connect2.Models.Discovery;
using Connect2.Security;
using Connect2.Util;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
namespace Connect2.ViewModels
{
	public class ViewModelLocator
	{
		/// <summary>
		/// Registers the model graph and the view models with SimpleIoc once per process, before the
		/// first locator is created. Nothing here touches WPF, so the model can be joined without it.
		/// </summary>
		static ViewModelLocator()
		{
			// ServiceLocator.Current is pointed at SimpleIoc first, so both these properties and
			// code such as DiscoverViewModel.StartSoftAP resolve from this one container.
			ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

			SimpleIoc.Default.Register<Configuration>();
			SimpleIoc.Default.Register<LocalDevice>();
			SimpleIoc.Default.Register<SecureManager>();
			SimpleIoc.Default.Register<MetricManager>();
			SimpleIoc.Default.Register<ITrustDeviceCollection, PeerMobileIDManager>();
			SimpleIoc.Default.Register<IAutoSyncCollection, AutoSyncSettingManager>();
			SimpleIoc.Default.Register<ISharable, Connect2Manager>();
			SimpleIoc.Default.Register<IDiscovery, LANDiscovery>();

			SimpleIoc.Default.Register<ConnectionViewModel>();
			SimpleIoc.Default.Register<NavigationViewModel>();
			SimpleIoc.Default.Register<MenusViewModel>();
			SimpleIoc.Default.Register<DiscoverViewModel>();
			SimpleIoc.Default.Register<MetricsViewModel>();
			SimpleIoc.Default.Register<SettingViewModel>();
		}

		public ViewModelLocator()
		{
		}

		public MenusViewModel Menus
		{
			get
			{
				return ServiceLocator.Current.GetInstance<MenusViewModel>();
			}
		}

		public NavigationViewModel Navigation
		{
			get
			{
				return ServiceLocator.Current.GetInstance<NavigationViewModel>();
			}
		}

		public MetricsViewModel Metrics
		{
			get
			{
				return ServiceLocator.Current.GetInstance<MetricsViewModel>();
			}
		}

		public SettingViewModel Setting
		{
			get
			{
				return ServiceLocator.Current.GetInstance<SettingViewModel>();
			}
		}

		public DiscoverViewModel Discover
		{
			get
			{
				// The first read builds DiscoverViewModel, whose constructor requests the hotspot.
				return ServiceLocator.Current.GetInstance<DiscoverViewModel>();
			}
		}

		public ConnectionViewModel Connection
		{
			get
			{
				return ServiceLocator.Current.GetInstance<ConnectionViewModel>();
			}
		}
	}
}
