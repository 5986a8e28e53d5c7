// Stand-in for the maker's library Prireto.Onboarding (not served by any registry): creates the onboarding data context.
namespace Prireto.Onboarding.DataAccess.PostgreSQL.Interfaces;

public interface IOnboardingDataContextFactory
{
    OnboardingDataContext Create();
}
