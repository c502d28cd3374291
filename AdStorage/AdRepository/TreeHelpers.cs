/*
 * Builds a parent–child tree from a flat list of entities as a lazy sequence of TreeItem nodes,
 * recursing on each node's id to collect its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using AdStorage.Entities;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace AdStorage.AdRepository;

static class TreeHelpers
{
  public static IEnumerable<TreeItem<T>> GenerateTree<T, K>(
      this IReadOnlyList<T> collection, Func<T, K> idSelector, Func<T, K> parentIdSelector, K rootId = default)
    where T : Entity
  {
    // Each level rescans the whole collection and children are built only when enumerated; rootId
    // defaults to default(K). Parent links must not form a cycle, or enumeration recurses without
    // end.
    foreach (var c in collection.Where(c => EqualityComparer<K>.Default.Equals(parentIdSelector(c), rootId)))
    {
      yield return new TreeItem<T>(c, collection.GenerateTree(idSelector, parentIdSelector, idSelector(c)));
    }
  }

  private static bool FitsFilter<T>(T entity, string filter)
  {
    bool fits = false;

    if (entity is User user)
    {
      fits = user.UserIdentity.UserName.Name.Contains(filter);
    }

    if (entity is Group group)
    {
      fits = group.Name.Contains(filter);
    }

    return fits;
  }
}
