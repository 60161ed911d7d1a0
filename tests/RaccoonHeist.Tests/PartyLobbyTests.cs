/*
 * Tests two parts of the party lobby: the static room-code parser on HeistSession, and the refusal
 * path of HeistPartyLobby.Open. The parser test feeds in codes that must either yield a room and a
 * region or throw a FormatException with an exact message. The refusal test sets up a host, and
 * for the full case three members, under a fresh content version. It then opens a late lobby
 * against the resulting code and checks that the late lobby ends disconnected with a matching
 * error. Every lobby added to the crew list is left in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quantum;
using RaccoonHeist;
using UnityEngine;
using Xunit;

namespace RaccoonHeist.Tests {
  public class PartyLobbyTests {
    /// <summary>
    /// The first row shows the code is trimmed and the room part comes back upper-cased, while the
    /// region comes back lower-case. A missing dash, a one-letter or long prefix, or only seven hex
    /// digits all share the format message. A digit in the prefix and a non-hex digit each get
    /// their own message.
    /// </summary>
    [Theory]
    [InlineData(" eu-0a1b2c3d ", "0A1B2C3D", "eu", null)]
    [InlineData("EU0A1B2C3D", null, null, "Use the full room code, including the region prefix.")]
    [InlineData("E-0A1B2C3D", null, null, "Use the full room code, including the region prefix.")]
    [InlineData("EUROPE-0A1B2C3D", null, null, "Use the full room code, including the region prefix.")]
    [InlineData("EU-0A1B2C3", null, null, "Use the full room code, including the region prefix.")]
    [InlineData("E1-0A1B2C3D", null, null, "Invalid region.")]
    [InlineData("EU-0A1B2C3G", null, null, "Invalid room code.")]
    public void ParseCodeAcceptsOnlyRegionDashEightHexDigits(string code, string room, string region, string error) {
      // A non-null error selects the failing case, and the message must match exactly.
      if (error != null) {
        Assert.Equal(error, Assert.Throws<FormatException>(() => HeistSession.ParseCode(code, out _)).Message);
        return;
      }
      Assert.Equal(room, HeistSession.ParseCode(code, out var parsedRegion));
      Assert.Equal(region, parsedRegion);
    }

    /// <summary>
    /// The unknown case creates no host, so the late lobby targets the fixed LOCAL code, which
    /// nothing opened under this test's content version.
    /// </summary>
    [Theory]
    [InlineData("unknown", "does not exist")]
    [InlineData("full", "is full")]
    [InlineData("closed", "is closed")]
    public async Task LobbyRefusesUnknownFullOrClosedRooms(string room, string reason) {
      var settings = ScriptableObject.CreateInstance<PhotonServerSettings>();
      // A content version of its own keeps this test's rooms apart from the others'.
      string content = Guid.NewGuid().ToString("N"), code = "LOCAL-0A1B2C3D";
      // Only the host and members go in this list; the late lobby is not added, so the finally
      // block leaves only these.
      var crew = new List<HeistPartyLobby>();
      try {
        if (room != "unknown") {
          var host = new HeistPartyLobby();
          crew.Add(host);
          // The host passes a null code and slot 0, then reads its generated Code for everyone who
          // joins after it.
          await host.Open(settings, content, null, "Host", 0, false);
          code = host.Code;
          Assert.True(host.Host);
          if (room == "full") {
            // Three friends fill the four slots.
            for (int i = 1; i < 4; i++) {
              var member = new HeistPartyLobby();
              crew.Add(member);
              // Members take slots 1 to 3 and must connect as non-hosts; on failure their Error
              // becomes the assertion message.
              await member.Open(settings, content, code, "Crew", i, false);
              Assert.True(member.Connected, member.Error);
              Assert.False(member.Host);
            }
            // The host plus three members gives four players.
            Assert.Equal(4, host.Players.Length);
          } else {
            // Launching closes the room to latecomers.
            host.SetReady(true);
            host.Launch();
            Assert.Equal("loading", host.Phase);
          }
        }
        // The late lobby joins the same content version with the code left by setup.
        var late = new HeistPartyLobby();
        await late.Open(settings, content, code, "Late", 0, false);
        Assert.False(late.Connected);
        Assert.Null(late.Client);
        // The error must carry both the generic prefix and the case-specific reason.
        Assert.StartsWith("Could not connect.", late.Error);
        Assert.Contains(reason, late.Error);
      } finally {
        foreach (var party in crew) await party.Leave();
      }
    }
  }
}
