/*
 * SOS reason choices, its calm and reasons places, and two ways of reaching out.
 */
namespace CalneTo.Core.Sos;

public enum SosReason
{
    Relationships,
    Focus,
    SelfRespect,
    Health,
    Energy,
    Family,
    Confidence,
    Future,
    Freedom,
    Faith,
}

public enum SosPlace { Calm, Reasons }

public enum SosReachWay { PhoneLink, Phone, None }
