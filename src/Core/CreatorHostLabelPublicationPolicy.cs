/*
 * Gates the creator host label: publishing needs an exact owned host, a fresh identity generation,
 * and either a fresh creator contribution or fresh private host authority.
 */
namespace GalsaVia.QoLTweaks.Core
{
    internal static class CreatorHostLabelPublicationPolicy
    {
        internal static bool CanPublish(bool exactOwnedHost,bool exactIdentityGenerationFresh,bool creatorContributionFresh,bool privateHostAuthorityFresh=false)
        {
            return exactOwnedHost&&exactIdentityGenerationFresh&&(creatorContributionFresh||privateHostAuthorityFresh);
        }

        internal static CreatorHostLabelHeartbeatDecision DecideHeartbeat(bool labelActive,bool heartbeatDue,bool exactOwnedHost,bool exactIdentityGenerationFresh,bool creatorContributionFresh,bool privateHostAuthorityFresh=false)
        {
            // A due heartbeat on an active label that fails the CanPublish gate yields
            // ClearAndStop, so a stale label is taken down; inactive or not-due cases return None.
            if(!labelActive||!heartbeatDue)return CreatorHostLabelHeartbeatDecision.None;
            return CanPublish(exactOwnedHost,exactIdentityGenerationFresh,creatorContributionFresh,privateHostAuthorityFresh)?CreatorHostLabelHeartbeatDecision.Publish:CreatorHostLabelHeartbeatDecision.ClearAndStop;
        }
    }
}
