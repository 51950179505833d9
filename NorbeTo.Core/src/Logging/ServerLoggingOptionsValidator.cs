/*
 * Runs data-annotation validation over all option properties, adds an error when
 * ExcludedCategories is null, and fails with every collected message, or succeeds when none are
 * found.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;

namespace NorbeTo.Core.Logging;

// Validates remote client log options at startup and option reload.
internal sealed class ServerLoggingOptionsValidator : IValidateOptions<ServerLoggingOptions>
{
    // Reports all configuration errors for one option instance.
    public ValidateOptionsResult Validate(string name, ServerLoggingOptions options)
    {
        List<System.ComponentModel.DataAnnotations.ValidationResult> results = [];
        System.ComponentModel.DataAnnotations.Validator.TryValidateObject(
            options,
            new System.ComponentModel.DataAnnotations.ValidationContext(options),
            results,
            validateAllProperties: true);

        // ExcludedCategories gets its own null check next to the annotation results, so both kinds
        // of error are reported in one failure.
        if (options.ExcludedCategories == null)
            results.Add(new System.ComponentModel.DataAnnotations.ValidationResult(
                "ExcludedCategories must be an array."));

        return results.Count == 0
            ? ValidateOptionsResult.Success
            : ValidateOptionsResult.Fail(results.Select(result => result.ErrorMessage!));
    }
}
