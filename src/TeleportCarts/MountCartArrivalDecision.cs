/*
 * Holds the stateless rules that decide, frame by frame, what to do with a cart whose puller
 * crossed a teleport, along with the limits they use. The readiness checks say whether the puller
 * has arrived close enough to the player. Plan then turns that readiness, the elapsed wait, the
 * cart's load state and the count of failed re-hitches into a single action. Nothing here keeps
 * state, so the caller carries the timer and the failure count.
 */
namespace TeleportCarts;

internal static class MountCartArrivalDecision
{
    public const float MaximumWaitSeconds = 10f;
    public const int MaximumRehitchAttempts = 3;
    public const float MaximumPullerArrivalDistance = 3f;
    public const float MinimumPullerMoveDistance = 1f;

    public const float AllyMaximumWaitSeconds = 15f;
    public const float AllyMaximumPullerArrivalDistance = 30f;

    /// <summary>
    /// Ready when the puller is loaded, valid and within 3 m of the player horizontally, and it has
    /// either moved more than 1 m from its captured source position or that source was already
    /// within 3 m of the player. Example: a puller 2 m from the player but only 0.5 m from a source
    /// 50 m away is not ready yet.
    /// </summary>
    public static bool IsPullerReady(
        bool pullerLoaded,
        bool pullerValid,
        float horizontalDistanceToPlayer,
        float distanceFromSource,
        float sourceDistanceToPlayer)
    {
        return pullerLoaded
            && pullerValid
            && horizontalDistanceToPlayer <= MaximumPullerArrivalDistance
            && (distanceFromSource > MinimumPullerMoveDistance
                || sourceDistanceToPlayer <= MaximumPullerArrivalDistance);
    }

    /// <summary>
    /// Either the cart or its puller inside the radius is enough.
    /// </summary>
    public static bool IsAllyCartInRange(float cartDistance, float pullerDistance, float searchRadius)
    {
        return cartDistance <= searchRadius || pullerDistance <= searchRadius;
    }

    /// <summary>
    /// Unlike IsPullerReady there is no movement test: the ally only has to be out of transport and
    /// within 30 m of the player.
    /// </summary>
    public static bool IsAllyPullerReady(
        bool pullerLoaded,
        bool pullerValid,
        bool stillInTransport,
        float distanceToPlayer)
    {
        return pullerLoaded
            && pullerValid
            && !stillInTransport
            && distanceToPlayer <= AllyMaximumPullerArrivalDistance;
    }

    public static bool IsCreatureCartTransportEnabled(
        bool serverEnabled,
        bool playerEnabled,
        bool creaturesApiRequiredAndMissing)
    {
        return serverEnabled && playerEnabled && !creaturesApiRequiredAndMissing;
    }

    /// <summary>
    /// Only a cart behind the puller, at negative local z, gives a push: z = -2.5 yields 2.5, while
    /// z = 1 yields 0.
    /// </summary>
    public static float RiderPushDistance(float cartLocalZFromPuller)
    {
        return cartLocalZFromPuller < 0f ? -cartLocalZFromPuller : 0f;
    }

    public static MountCartArrivalAction Plan(
        bool pullerReady,
        float elapsedSeconds,
        float timeoutSeconds,
        bool cartLoaded,
        bool recordOwned,
        bool recordPlaced,
        int failedRehitchAttempts = 0,
        int maximumRehitchAttempts = MaximumRehitchAttempts)
    {
        // Timeout or the failure cap wins over everything else: with the ally limits, 15 s elapsed
        // or 3 failures gives GiveUp even when the puller is ready.
        if (elapsedSeconds >= timeoutSeconds
            || failedRehitchAttempts >= maximumRehitchAttempts)
        {
            return MountCartArrivalAction.GiveUp;
        }

        if (pullerReady)
        {
            if (cartLoaded)
            {
                return MountCartArrivalAction.PlaceAndRehitch;
            }
            // A ready puller with an unloaded cart whose record is unowned or already placed falls
            // through to Wait until the cart loads or time runs out.
            if (recordOwned && !recordPlaced)
            {
                return MountCartArrivalAction.PlaceRecord;
            }
        }

        return MountCartArrivalAction.Wait;
    }
}

internal enum MountCartArrivalAction
{
    Wait,
    GiveUp,
    PlaceRecord,
    PlaceAndRehitch
}
