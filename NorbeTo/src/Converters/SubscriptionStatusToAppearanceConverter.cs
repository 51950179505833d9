/*
 * Maps a subscription status to a WPF-UI control appearance for one-way binding: active shows
 * success, past-due or unpaid shows caution, and inactive, cancelled, other enum values or
 * non-status input fall back to transparent.
 */
namespace NorbeTo.Converters;

using System;
using System.Globalization;
using System.Windows.Data;
using NorbeTo.Domain.Payments.Subscriptions;
using Wpf.Ui.Controls;

public class SubscriptionStatusToAppearanceConverter : IValueConverter
{
    private static readonly ControlAppearance Default = ControlAppearance.Transparent;
    
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is SubscriptionStatus status)
        {
            // The discard arm catches enum values not named here, so new statuses default to
            // transparent.
            return status switch
            {
                SubscriptionStatus.Active => ControlAppearance.Success,
                SubscriptionStatus.Inactive or SubscriptionStatus.Cancelled => ControlAppearance.Transparent,
                SubscriptionStatus.PastDue or SubscriptionStatus.Unpaid => ControlAppearance.Caution,
                _ => Default
            };
        }

        return Default;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
