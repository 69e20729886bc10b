using CalneTo.Core.Api;
using CalneTo.Core.Common;
using CalneTo.Core.Groups;
using CalneTo.Core.Models;
using CalneTo.Core.Progression;
using CalneTo.Core.Tools;

namespace CalneTo.Core.Challenges;

// One calendar day of a challenge path.
public sealed record PathDay(int Day, long Date, DayLook Look, Landmark? Landmark, bool Finish);
