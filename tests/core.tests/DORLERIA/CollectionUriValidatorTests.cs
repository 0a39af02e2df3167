/*
 * Checks the collection URI validator. Only absolute URIs pass, blank or null input counts as
 * absent and is allowed only when optional, and each failure throws an ArgumentException whose
 * message starts with its error code.
 */
using System;
using DORLERIA.Validation;
using Xunit;

namespace core.tests.DORLERIA;

public class CollectionUriValidatorTests
{
    [Fact]
    public void OnlyAbsoluteUrisAreValid()
    {
        Assert.True(CollectionUriValidator.IsValidCollectionURI("dorleria:builtin:user-interface"));
        Assert.False(CollectionUriValidator.IsValidCollectionURI("relative/path"));
        Assert.False(CollectionUriValidator.IsValidCollectionURI(null));
        Assert.True(CollectionUriValidator.IsValidCollectionURI(null, optional: true));
    }

    [Fact]
    public void BlankInputIsAbsentAndRequiredUnlessOptional()
    {
        Assert.Null(CollectionUriValidator.NormalizeCollectionURI("  ", optional: true));
        Assert.Null(CollectionUriValidator.ValidateCollectionURI("", optional: true));
        // Normalize and Validate report a missing value with different codes, so the message
        // prefix shows which method failed.
        Assert.StartsWith("E4533-01", Assert.Throws<ArgumentException>(() => CollectionUriValidator.NormalizeCollectionURI(" ")).Message);
        Assert.StartsWith("E4533-05", Assert.Throws<ArgumentException>(() => CollectionUriValidator.ValidateCollectionURI(null)).Message);
    }

    [Fact]
    public void MalformedInputIsRejectedAndValidInputKeptAsGiven()
    {
        // Validate returns the input string unchanged, escapes included, while Normalize returns a
        // Uri.
        Assert.Equal("https://host/a%20b", CollectionUriValidator.ValidateCollectionURI("https://host/a%20b"));
        Assert.Equal(new Uri("https://host/x"), CollectionUriValidator.NormalizeCollectionURI("https://host/x"));
        // A string that is not an absolute URI gets a code of its own, again different for each
        // method.
        Assert.StartsWith("E4339-08", Assert.Throws<ArgumentException>(() => CollectionUriValidator.NormalizeCollectionURI("no uri")).Message);
        Assert.StartsWith("E4499-02", Assert.Throws<ArgumentException>(() => CollectionUriValidator.ValidateCollectionURI("no uri")).Message);
    }
}
