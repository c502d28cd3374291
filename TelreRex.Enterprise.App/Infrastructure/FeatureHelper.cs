/*
 * Reports whether a feature name is among the feature manager's defined names and, if so, whether
 * it is enabled. Names are compared with case-sensitive ordinal equality, and an undefined name
 * yields false without calling IsEnabledAsync.
 */
using Microsoft.FeatureManagement;

namespace TelreRex.Enterprise.App.Infrastructure
{
    public static class FeatureHelper
    {
        public static ValueTask<bool> IsFeatureDefinedAndEnabled(this IFeatureManager featureManager, string featureName, CancellationToken cancellationToken)
        {
            // Stops at the first name whose check returns true.
            return featureManager.GetFeatureNamesAsync().AnyAwaitWithCancellationAsync(async (feature, cancel) =>
            {
                if (feature == featureName)
                {
                    return await featureManager.IsEnabledAsync(featureName, cancel);
                }

                return false;
            }, cancellationToken);
        }
    }
}
