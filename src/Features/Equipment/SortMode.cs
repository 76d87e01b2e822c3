/*
 * Three ways of ordering equipment: by name, category or weight.
 */
namespace Ironbound.Features.Equipment
{
    internal enum SortMode { Name, Category, Weight }
}
