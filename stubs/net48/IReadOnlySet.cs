// Sostituto per net48 (il programma sotto Mono): net48 non ha IReadOnlySet<T>, che LayoutTastiera espone,
// e il suo HashSet<T> non lo implementa. Compilato solo nella build net48 della libreria.
namespace DorlaTec.Core;

/// <summary>Un insieme in sola lettura: quanto LayoutTastiera e i suoi chiamanti usano.</summary>
public interface IReadOnlySet<T> : IReadOnlyCollection<T>
{
    bool Contains(T item);
}

/// <summary>L'HashSet di sistema, che qui dichiara anche <see cref="IReadOnlySet{T}"/>.</summary>
internal sealed class HashSet<T> : System.Collections.Generic.HashSet<T>, IReadOnlySet<T>
{
}
