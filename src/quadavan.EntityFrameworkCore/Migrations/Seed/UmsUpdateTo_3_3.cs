/*
 * Runs a raw T-SQL cursor on every call, before the version check. For each device of Type 1, the
 * cursor deletes UmsUserNumber rows for that controller whose card holder has no matching
 * UmsMELLALIOMap entry. Holders not linked to a UAG need a MapType 0 entry keyed by their own id.
 * UAG-linked holders need a MapType 1 entry keyed by their UAGId. Below version 303, the script
 * then inserts a read-only "PIN Only" credential group and maps every non-deleted reader to it as
 * its default credential group.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed;

/// <summary>
/// Scripts for updating version to 3.3
/// </summary>
public class UmsUpdateTo_3_3 : UmsUpdateBase
{
    private readonly quadavanDbContext _context;

    public UmsUpdateTo_3_3(quadavanDbContext context) : base(context)
    {
        _context = context;
    }

	/// <summary>
	/// The cleanup sits above the version check, so it repeats on every run. It only deletes rows
	/// that fail the mapping test, so repeating it changes nothing once they are gone.
	/// </summary>
	public void Update()
	{
        // c# fix for old failed SQL cleanUmsUsernumbers
        _context.Database.ExecuteSqlRaw(@"
DECLARE @ControllerId INTEGER;
DECLARE cursor_name CURSOR FOR 
SELECT Id FROM UmsDevice where [Type]=1;

OPEN cursor_name;
FETCH NEXT FROM cursor_name INTO @ControllerId;

WHILE @@FETCH_STATUS = 0
BEGIN
    delete u from UmsUserNumber u
    join UmsCredential c on u.CredentialId = c.id
    join UmsCardHolder h on c.CardHolderId = h.Id
    where ControllerId = @ControllerId and (
    ((h.UAGLinked is null or h.UAGLinked = 0) and h.Id not in (
	    select m.PrimaryId from UmsMELLALIOMap m
	    join UmsMELLALIO a on m.MELLALIOId = a.Id
	    where MapType = 0 and a.ControllerId = @ControllerId
    )) or (h.UAGLinked = 1 and h.UAGId not in (
	    select m.PrimaryId from UmsMELLALIOMap m
	    join UmsMELLALIO a on m.MELLALIOId = a.Id
	    where MapType = 1 and a.ControllerId = @ControllerId
    )))

    FETCH NEXT FROM cursor_name INTO @ControllerId;
END

CLOSE cursor_name;
DEALLOCATE cursor_name;");

        // 303 corresponds to version "3.3.x".
        if (GetCurrentVersion() >= 303)
        {
            return;
        }

        // Create default PIN Only credential group
        _context.Database.ExecuteSqlRaw($"INSERT INTO UmsCredentialGroup ([CreationTime], [TenantId], [Name], [Type], [BitLength], [CardOffset], [ReadOnly], [Technology], [IsDeleted]) " +
            $"VALUES(GETDATE(), 1, 'PIN Only', 0, 0, 0, 1, {(int)Credential.CredentialTechnologyType.PINOnly}, 0)");

        // Reads back the id of the group just inserted. Any non-deleted PINOnly group may be
        // returned, and FirstOrDefault gives 0 when none exists, which skips the mapping.
        var pinonlygroupId = _context.CredentialGroups.Where(x => x.Technology == (int)Credential.CredentialTechnologyType.PINOnly && !x.IsDeleted).Select(x => x.Id).FirstOrDefault();
        // Assign default PIN Only group for Readers  
        if (pinonlygroupId > 0)
        {
            // Adds one CustomMap row per non-deleted reader, copying the reader's TenantId. The
            // PIN Only group itself is created with TenantId 1.
            _context.Database.ExecuteSqlRaw($"INSERT INTO [UmsCustomMap]([CreationTime],[TenantId],[MapType],[ItemId],[PrimaryId]) " +
                $"SELECT GETDATE(), [TenantId], {(int)CustomMap.CustomMapType.DefaultCredentialGroup}, " +
                $"{pinonlygroupId}, [Id] " +
                $"FROM [UmsDevice] WHERE [Type] = {(int)DeviceType.Reader} AND [IsDeleted] = 0");
        }
    }
}
