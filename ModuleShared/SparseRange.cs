/*
 * Holds a set of distinct integers in one ascending list and converts it to and from a compact
 * text form. Members are stored one integer at a time, so the range 1:1000 holds a thousand
 * entries. The text methods split input into sets on ';' or ',', and split each set into one or
 * two bounds on ':' or '-', then call the numeric add or remove methods. ToString writes the same
 * format back, so TryParse can rebuild an equal set from it.
 */
namespace ModuleShared;

public class SparseRange : IEnumerable<int>
{
    /// <summary>
    /// Kept sorted ascending with no duplicates by InsertInOrder and Remove. The binary searches in
    /// those methods and in Next depend on that order.
    /// </summary>
    private readonly List<int> Ranges = [];

    public SparseRange()
    {
    }

    public SparseRange(int Lower, int Upper)
    {
        AddRange(Lower, Upper);
    }

    /// <summary>
    /// Adds every integer from Lower to Upper inclusive, so equal bounds add a single value. Lower
    /// greater than Upper throws before anything is added.
    /// </summary>
    public void AddRange(int Lower, int Upper)
    {
        if (Lower > Upper)
        {
            throw new ArgumentOutOfRangeException(paramName: nameof(Lower), "Lower must be less than or equal to Upper.");
        }

        if (Upper < Lower)
        {
            throw new ArgumentOutOfRangeException(paramName: nameof(Upper), "Upper must be greater than or equal to Lower.");
        }

        for (int i = Lower; i <= Upper; i++)
        {
            InsertInOrder(i);
        }
    }

    public void Add(int Item) => InsertInOrder(Item);

    /// <summary>
    /// When the value is absent, BinarySearch returns the bitwise complement of the insertion
    /// point, so ~idx inserts it in order. A value already present is ignored, which keeps
    /// duplicates out.
    /// </summary>
    private void InsertInOrder(int Item)
    {
        var idx = Ranges.BinarySearch(Item);
        if (idx < 0)
        {
            Ranges.Insert(~idx, Item);
        }
    }

    public void RemoveRange(int Lower, int Upper)
    {
        if (Lower > Upper)
        {
            throw new ArgumentOutOfRangeException("Lower", "Lower must be less than or equal to Upper.");
        }

        if (Upper < Lower)
        {
            throw new ArgumentOutOfRangeException("Upper", "Upper must be greater than or equal to Lower.");
        }

        for (int i = Lower; i <= Upper; i++)
        {
            Remove(i);
        }
    }

    public void Remove(int Item)
    {
        var idx = Ranges.BinarySearch(Item);
        if (idx >= 0)
        {
            Ranges.RemoveAt(idx);
        }
    }

    public void Clear() => Ranges.Clear();

    /// <summary>
    /// Accepts one value or one pair, such as "3" or "3:7". It returns false without changing the
    /// set when the text splits into more than two parts, fails to parse, or has the first bound
    /// above the second.
    /// </summary>
    public bool TryAddRange(string Input)
    {
        if (string.IsNullOrWhiteSpace(Input))
        {
            return false;
        }

        var parts = Input.Split(":-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
        {
            if (!int.TryParse(parts[0], out var i))
            {
                return false;
            }

            Add(i);
            return true;
        }
        else if (parts.Length == 2)
        {
            if (!int.TryParse(parts[0], out var i1))
            {
                return false;
            }

            if (!int.TryParse(parts[1], out var i2))
            {
                return false;
            }

            if (i1 > i2)
            {
                return false;
            }

            AddRange(i1, i2);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Sets are parsed and applied one at a time, so a failure part way through returns false while
    /// earlier sets stay added. For example, "1-3, 8" adds 1, 2, 3 and 8.
    /// </summary>
    public bool TryAddRanges(string Input)
    {
        if (string.IsNullOrWhiteSpace(Input))
        {
            return false;
        }

        var sets = Input.Split(";,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

        foreach (var set in sets)
        {
            var parts = set.Trim().Split(":-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // A set made only of spaces or separators, as in "1; ;2", gives zero parts and fails
            // the whole call.
            if (parts.Length > 2 || parts.Length == 0)
            {
                return false;
            }

            if (parts.Length == 2)
            {
                if (!int.TryParse(parts[0], out var i1))
                {
                    return false;
                }

                if (!int.TryParse(parts[1], out var i2))
                {
                    return false;
                }

                if (i1 > i2)
                {
                    return false;
                }

                AddRange(i1, i2);
            }
            else if (parts.Length == 1)
            {
                if (!int.TryParse(parts[0], out var i))
                {
                    return false;
                }

                Add(i);
            }
        }

        return true;
    }

    /// <summary>
    /// Mirrors TryAddRanges but removes instead. When it returns false, the sets before the failing
    /// one have already been removed.
    /// </summary>
    public bool TryRemoveRanges(string Input)
    {
        if (string.IsNullOrWhiteSpace(Input))
        {
            return false;
        }

        var sets = Input.Split(";,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

        foreach (var set in sets)
        {
            var parts = set.Trim().Split(":-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 2 || parts.Length == 0)
            {
                return false;
            }

            if (parts.Length == 2)
            {
                if (!int.TryParse(parts[0], out var i1))
                {
                    return false;
                }

                if (!int.TryParse(parts[1], out var i2))
                {
                    return false;
                }

                if (i1 > i2)
                {
                    return false;
                }

                RemoveRange(i1, i2);
            }
            else if (parts.Length == 1)
            {
                if (!int.TryParse(parts[0], out var i))
                {
                    return false;
                }

                Remove(i);
            }
        }

        return true;
    }

    /// <summary>
    /// Parsing into a fresh instance means result stays null on failure and never holds a partly
    /// filled set.
    /// </summary>
    public static bool TryParse(string? s, out SparseRange? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }

        var sr = new SparseRange();
        if (sr.TryAddRanges(s))
        {
            result = sr;
            return true;
        }

        return false;
    }

    public void AddRanges(SparseRange other)
    {
        ArgumentNullException.ThrowIfNull(other);
        other.ForEach(Add);
    }

    /// <summary>
    /// Compacts the list in place and keeps the order. For members {1,2,3,4} with ToRemove {2,3},
    /// the value 4 is copied down to index 1 and the last two slots are cut off in one RemoveRange
    /// call.
    /// </summary>
    public void RemoveAll(IEnumerable<int> ToRemove)
    {
        var writeIndex = 0;
        var count = Ranges.Count;
        for (var readIndex = 0; readIndex < count; readIndex++)
        {
            var item = Ranges[readIndex];
            if (!ToRemove.Contains(item))
            {
                if (writeIndex != readIndex)
                {
                    Ranges[writeIndex] = item;
                }

                writeIndex++;
            }
        }

        if (writeIndex < count)
        {
            Ranges.RemoveRange(writeIndex, count - writeIndex);
        }
    }

    public bool Contains(int Number) => Ranges.Contains(Number);

    /// <summary>
    /// Returns the smallest member greater than Start, or -1 when there is none. With members
    /// {2,5,9}: Next(5) finds 5 at index 1 and returns 9, Next(6) complements insertion point 2 and
    /// also returns 9, and Next(9) returns -1.
    /// </summary>
    public int Next(int Start)
    {
        var idx = Ranges.BinarySearch(Start);
        if (idx >= 0)
        {
            if (idx < Ranges.Count - 1)
            {
                return Ranges[idx + 1];
            }
        }
        else
        {
            idx = ~idx;
            if (idx < Ranges.Count)
            {
                return Ranges[idx];
            }
        }

        return -1;
    }

    public IEnumerator<int> GetEnumerator() => Ranges.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Collapses each run of consecutive members into "start:end" and joins runs with ';', so
    /// {1,2,3,7,9,10} gives "1:3;7;9:10". An empty set gives an empty string.
    /// </summary>
    public override string ToString()
    {
        if (Ranges.Count == 0)
        {
            return string.Empty;
        }

        var buff = new System.Text.StringBuilder();

        var RangeStart = Ranges[0];


        var idx = 0;
        while (idx < Ranges.Count)
        {
            var i = Ranges[idx];
            // A member whose successor is present lies inside a run, so nothing is written until
            // the run's last member. By then RangeStart already holds the run's first member.
            if (Ranges.Contains(i + 1))
            {
                idx++;
                continue;
            }

            if (i - RangeStart > 0)
            {
                buff.Append($"{RangeStart}:{i}");
            }
            else
            {
                buff.Append(i);
            }

            // The separator and the next run's start are set only when another member follows, so
            // no trailing ';' is written.
            if (idx < Ranges.Count - 1)
            {
                buff.Append(';');
                RangeStart = Ranges[idx + 1];
            }

            idx++;
        }

        return buff.ToString();
    }
}
