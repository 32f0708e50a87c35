/*
 * Hangar navigation steps: start, advance a page, or recheck the first.
 */
namespace GarreRa.Core.Hangar;

public enum HangarNavigationAction
{
    Start,
    NextPage,
    RecheckFirstPage
}
