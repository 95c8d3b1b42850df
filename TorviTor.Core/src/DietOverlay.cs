/*
 * Adds a food item to a copy of a shared list and later takes it out again, never altering the
 * list instance it was given. Apply records the copy it returns, the added item and its index;
 * Restore undoes the addition only when handed that same copy, then forgets ownership either way.
 */
namespace TorviTor.Core;

/// <summary>
/// Applies a temporary food bonus while preserving ownership of the game's shared list.
/// Restoration only removes the item when the list is still the same instance and
/// the added entry remains intact.
/// </summary>
public sealed class DietOverlay<T> where T : class
{
    private List<T>? ownedList;
    private T? addedItem;
    private int addedIndex;

    public List<T> Apply(List<T>? current, T food, Predicate<T> matchesFood)
    {
        if (food is null) throw new ArgumentNullException(nameof(food));
        if (matchesFood is null) throw new ArgumentNullException(nameof(matchesFood));
        // A different list means the earlier copy was replaced, so its record no longer applies.
        if (!ReferenceEquals(current, ownedList)) ForgetOwnership();

        if (current is not null)
        {
            for (int index = 0; index < current.Count; index++)
            {
                // When the food is already present, the list comes back unchanged and nothing is
                // recorded as owned.
                if (current[index] is not null && matchesFood(current[index])) return current;
            }
        }

        List<T> changed = current is null ? new List<T>() : new List<T>(current);
        addedIndex = changed.Count;
        changed.Add(food);
        ownedList = changed;
        addedItem = food;
        return changed;
    }

    public List<T>? Restore(List<T>? current)
    {
        if (current is not null && ReferenceEquals(current, ownedList) && addedItem is not null)
        {
            // The recorded index is tried first; if entries shifted, a reference scan finds the
            // item, and if it is gone the list is returned as is.
            int index = addedIndex < current.Count && ReferenceEquals(current[addedIndex], addedItem)
                ? addedIndex
                : -1;
            if (index < 0)
            {
                for (int candidate = 0; candidate < current.Count; candidate++)
                {
                    if (ReferenceEquals(current[candidate], addedItem))
                    {
                        index = candidate;
                        break;
                    }
                }
            }

            if (index >= 0)
            {
                // Removal works on a fresh copy, so holders of the owned list see no change.
                List<T> restored = new(current);
                restored.RemoveAt(index);
                current = restored;
            }
        }

        ForgetOwnership();
        return current;
    }

    private void ForgetOwnership()
    {
        ownedList = null;
        addedItem = null;
        addedIndex = -1;
    }
}
