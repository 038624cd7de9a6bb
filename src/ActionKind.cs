/*
 * Defines five outcome values numbered 0 to 4 in order, so Match is the default value.
 */
namespace SaveLink {
   internal enum ActionKind {
      Match,
      Upload,
      Download,
      Empty,
      Tie
   }
}
