using KeystrokeCounter.Windows.Services;
using KeystrokeCounter.Windows.ViewModels;
using Xunit;

namespace KeystrokeCounter.Tests;

public class MainViewModelTests
{
    [Fact]
    public async Task SignInIsRefusedWithoutAnActiveLicence()
    {
        File.Delete(TestSupport.SessionPath);
        using var viewModel = new MainViewModel();

        var invalid = await Assert.ThrowsAsync<AuthException>(() => viewModel.VerifyEmailAsync("not-an-email"));
        Assert.Equal("Invalid email address", invalid.Message);

        var refused = await Assert.ThrowsAsync<AuthException>(() => viewModel.VerifyEmailAsync(TestSupport.NewEmail()));
        Assert.StartsWith("No active license found", refused.Message);
        Assert.Equal(refused.Message, viewModel.ErrorMessage);
        Assert.False(viewModel.IsSignedIn);
        Assert.False(File.Exists(TestSupport.SessionPath));
    }

    [Fact]
    public async Task SavedSessionIsSignedOutWhenTheLicenceIsRefused()
    {
        TestSupport.SaveSession(TestSupport.NewEmail());
        using var viewModel = new MainViewModel();

        Assert.False(await viewModel.CheckExistingSessionAsync());
        Assert.False(viewModel.IsSignedIn);
        Assert.False(File.Exists(TestSupport.SessionPath));
    }

    [Fact]
    public async Task SavedSessionCountsWhileTheServerIsUnreachableUntilSignOut()
    {
        var email = TestSupport.NewEmail();
        TestSupport.SaveSession(email);
        var supabaseUrl = Environment.GetEnvironmentVariable("SUPABASE_URL");
        // Nothing listens on the discard port, so the licence re-check cannot reach a server.
        Environment.SetEnvironmentVariable("SUPABASE_URL", "http://127.0.0.1:9");
        try
        {
            using var viewModel = new MainViewModel();
            Assert.True(await viewModel.CheckExistingSessionAsync());
            Assert.Equal(email, viewModel.UserEmail);

            viewModel.StartMonitoring();
            TestSupport.PressKey(0x41);
            Assert.Equal(1, viewModel.TodayCount);

            await viewModel.SignOutAsync();
            Assert.False(viewModel.IsSignedIn);
            Assert.False(viewModel.IsMonitoring);
            Assert.Equal(0, viewModel.TodayCount);
            Assert.Equal(0, TestSupport.PressKey(0x42));
            Assert.False(File.Exists(TestSupport.SessionPath));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SUPABASE_URL", supabaseUrl);
        }
    }
}
