/*
 * Exposes view models as properties that resolve from the application's service provider on every
 * read, so bindings get whatever lifetime the container registration gives. App.ServiceProvider
 * must be set before any property is read. GetRequiredService throws for an unregistered type.
 */
using ADPermissionsReporter.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace ADPermissionsReporter.ViewModels
{
	public class ViewModelLocator
	{
		public ViewModelLocator() {
		}

		public MainViewModel MainViewModel => App.ServiceProvider.GetRequiredService<MainViewModel>();
		public UpdateDialogViewModel UpdateDialogViewModel => App.ServiceProvider.GetRequiredService<UpdateDialogViewModel>();
		public YesNoQuestionDialogViewModel YesNoQuestionDialogViewModel => App.ServiceProvider.GetRequiredService<YesNoQuestionDialogViewModel>();
		public SelectContainerDialogViewModel SelectContainerDialogViewModel => App.ServiceProvider.GetRequiredService<SelectContainerDialogViewModel>();
		public RegisterLicenseDialogViewModel RegisterLicenseDialogViewModel => App.ServiceProvider.GetRequiredService<RegisterLicenseDialogViewModel>();
	}
}
