/*
 * Pairs a role's identity with its per-server permission entries; the caches replace whole
 * instances through with rather than editing them.
 */
using System.Collections.Generic;
using AdStorage.Entities;
using TelreRex.Enterprise.Domain.Shared;

namespace AdStorage.AdRepository;

record RolePermissionsDTO<TPermissionsDTO>(
  RoleIdentity RoleIdentity,
  IReadOnlyList<TPermissionsDTO> ServerPermissions)
  where TPermissionsDTO : IServerPermissionsDTO;
