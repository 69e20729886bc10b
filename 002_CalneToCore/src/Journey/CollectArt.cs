/*
 * Lists four art kinds for collecting, with Chest as the zero default.
 */
namespace CalneTo.Core.Journey;

public enum CollectArt { Chest, Badge, Stage, Gift }
