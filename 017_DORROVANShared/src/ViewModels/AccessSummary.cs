/*
 * Turns a catalog's access-control record into one summary of its access kind, its grantee count
 * and whether the current user owns it. From checks in a fixed order: the viewer's own grant if
 * they are not the owner, then public access with grantees, public access alone, then grantees
 * split by whether any can edit, and otherwise Private.
 */
using System;
using System.Linq;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.ViewModels
{
	public sealed class AccessSummary(AccessKind kind, int granteeCount, bool isOwner)
	{
		public AccessKind Kind { get; } = kind;
		public int GranteeCount { get; } = granteeCount;
		public bool IsOwner { get; } = isOwner;

		public static AccessSummary From(lanrovel.shared.CatalogsMgr.Models.CatalogAccessControl? ac, string? currentUserUid, string ownerUid)
		{
			// The owner match ignores case, and a null or empty current user is never the owner.
			bool isOwner = !string.IsNullOrEmpty(currentUserUid) && string.Equals(currentUserUid, ownerUid, StringComparison.OrdinalIgnoreCase);

			if (ac == null)
				return new AccessSummary(AccessKind.Private, 0, isOwner);

			string allUsers = ac.AllUsers ?? "none";
			// The owner's own entry is keyed "u:" plus their uid and is left out of grantee
			// checks.
			string ownerKey = string.IsNullOrEmpty(ownerUid) ? "" : "u:" + ownerUid;
			// Only entries at ro, rw or adm are counted, and null Auths counts as 0.
			int granteeCount = (ac.Auths?.Count(kvp => IsEffective(kvp.Value) && !string.Equals(kvp.Key, ownerKey, StringComparison.OrdinalIgnoreCase)) ?? 0);

			bool roPublic = allUsers == "ro";
			bool rwAdmPublic = allUsers == "rw" || allUsers == "adm";

			// Owner / per-user querying context
			if (!isOwner && !string.IsNullOrEmpty(currentUserUid))
			{
				var effective = ac.GetAccessLevel(currentUserUid!);
				// Any other level falls through to the public and shared checks below.
				if (effective == "rw" || effective == "adm")
					return new AccessSummary(AccessKind.SharedWithYouCanEdit, granteeCount, false);
				if (effective == "ro")
					return new AccessSummary(AccessKind.SharedWithYouReadOnly, granteeCount, false);
			}

			if ((rwAdmPublic || roPublic) && granteeCount > 0)
				return new AccessSummary(AccessKind.PublicAndShared, granteeCount, isOwner);
			if (rwAdmPublic)
				return new AccessSummary(AccessKind.PublicCollaborative, granteeCount, isOwner);
			if (roPublic)
				return new AccessSummary(AccessKind.PublicReadOnly, granteeCount, isOwner);
			if (granteeCount > 0)
			{
				bool someoneCanEdit = ac.Auths?.Any(kvp => !string.Equals(kvp.Key, ownerKey, StringComparison.OrdinalIgnoreCase) && (kvp.Value == "rw" || kvp.Value == "adm")) == true;
				return new AccessSummary(someoneCanEdit ? AccessKind.SharedWithPeopleCanEdit : AccessKind.SharedWithPeopleReadOnly, granteeCount, isOwner);
			}
			// For example, AllUsers "none" with only the owner's entry gives Private with 0
			// grantees.
			return new AccessSummary(AccessKind.Private, 0, isOwner);
		}

		private static bool IsEffective(string? level) => level == "ro" || level == "rw" || level == "adm";
	}
}
