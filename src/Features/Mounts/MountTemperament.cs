/*
 * Decides how a mount answers a whistle. A mood-based chance, scaled down through
 * MountProgression.Factor of the Riding skill, splits a roll into refusal, hesitation or
 * willingness, and Message words the outcome.
 */
namespace Ironbound.Features.Mounts;

internal static class MountTemperament {
 internal const double GraceSeconds = 30, RetrySeconds = 5, HesitationSeconds = 2;

 internal static double Chance(bool hungry, bool frightened, float riding) =>
  (hungry ? frightened ? .15 : .08 : frightened ? .1 : .02) * (1 - .5 * MountProgression.Factor(riding));

 internal static MountResponse Respond(bool hungry, bool frightened, float riding, double roll, bool grace) {
  if (grace)
   return MountResponse.Willing;
  var chance = Chance(hungry, frightened, riding);
  // The lowest third of the chance refuses. At chance 0.09, a roll of 0.02 refuses, 0.05 hesitates
  // and 0.2 is willing.
  return roll < chance / 3 ? MountResponse.Refuse : roll < chance ? MountResponse.Hesitate : MountResponse.Willing;
 }

 internal static string Message(bool hungry, bool frightened, MountResponse response) {
  var why = frightened ? "is frightened" : hungry ? "is hungry" : "feels stubborn";
  return response == MountResponse.Refuse
   ? "Your mount " + why + " and ignores your whistle. Try again in a few seconds. No stamina spent."
   : "Your mount " + why + " and hesitates… Give it a moment.";
 }
}
