using System.Windows;
using ObvaVo.AITools.App.Services;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Explains why the licence server refused activation and the one step that gets the user going
/// again. Every reason can be fixed without restarting ObvaVo, so no message suggests a restart.
/// </summary>
public partial class ActivationFailureDialog : AIToolsDialogBase
{
    public ActivationFailureDialog(ActivationFailureReason reason)
    {
        InitializeComponent();
        (HeaderText.Text, MessageText.Text) = reason switch
        {
            ActivationFailureReason.NoLicensesAvailable => ("No AI Tools licenses are available",
                "Every AI Tools license on your account is in use. Please contact your representative to add a license or free one up, then activate again."),
            ActivationFailureReason.SubscriptionExpired => ("Your subscription has expired",
                "Please renew your AI Tools subscription, then activate again."),
            ActivationFailureReason.MaintenanceExpired => ("Your maintenance has expired",
                "Please renew your maintenance plan, then activate again."),
            // Unknown also covers a refusal whose message could not be read, most often a lost
            // connection, so the step is to check it and retry.
            _ => ("AI Tools could not be activated",
                "Please check your internet connection and try again."),
        };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
        this.Close();
    }
}
