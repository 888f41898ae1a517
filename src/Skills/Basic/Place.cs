using System.Linq;
using UnityEngine;
using AutoVerk.Engine;
using AutoVerk.Game;

namespace AutoVerk.Skills.Basic
{
    /// <summary>
    /// Put a piece from the build tool in hand down at a spot, through the
    /// game's own placement, and say why when the game refuses: too far away,
    /// not cultivated, a ward in the way, no room.
    /// </summary>
    public sealed class Place : Primitive
    {
        /// <summary>
        /// How long after the press to wait for the game's record of a use.
        /// </summary>
        private const float ConfirmSeconds = 0.6f;

        private readonly Vector3 _spot;
        private readonly string _name;
        private Piece _piece;
        private int _aimedFrames;
        private double _pressedAt;
        private float _toolUseBefore;

        public Place(Piece piece, Vector3 spot)
        {
            _piece = piece;
            _spot = spot;
            _name = piece != null ? Utils.GetPrefabName(piece.gameObject) : "the piece";
        }

        public Place(string pieceName, Vector3 spot)
        {
            _spot = spot;
            _name = pieceName;
        }

        protected override Result Begin()
        {
            // Reset so that running the skill again starts from aiming.
            _aimedFrames = 0;
            _pressedAt = -1;

            var player = Senses.Player;
            var table = Senses.BuildPieces();
            if (table == null || !player.InPlaceMode())
                return Result.Fail("no_tool", "no build tool in hand");

            // Matched by exact prefab name. The first match wins.
            if (_piece == null)
                _piece = table.m_pieces.Where(g => g != null && g.name == _name)
                    .Select(g => g.GetComponent<Piece>()).FirstOrDefault();

            // A piece passed in directly must still belong to the tool in hand.
            if (_piece == null || !table.m_pieces.Contains(_piece.gameObject))
                return Result.Fail("no_tool", $"the {Senses.ItemId(Senses.InHand())} can't place {_name}");
            if (!player.IsPieceAvailable(_piece))
                return Result.Fail("refused", $"{_name} isn't unlocked yet");

            // The game's own reach: the player's placement distance plus
            // whatever the piece adds, measured from the eye.
            float reach = player.m_maxPlaceDistance + _piece.m_extraPlacementDistance;
            float eye = Senses.EyeDistance(_spot);
            if (eye >= reach)
                return Result.Fail("too_far",
                    $"the spot is {eye:0.0} m away, reach {reach:0.0} m");

            // The stamina for placing is taken from the tool's attack.
            float stamina = Senses.InHand().m_shared.m_attack.m_attackStamina;
            if (!player.HaveStamina(stamina))
                return Result.Fail("no_stamina", $"stamina {player.GetStamina():0}, placing needs {stamina:0}");

            // With the game's no-cost flag set, materials aren't checked at all.
            if (!GameApi.NoPlacementCost(player) &&
                !player.HaveRequirements(_piece, Player.RequirementMode.CanBuild))
                return Result.Fail("no_materials", "missing " + string.Join(", ",
                    _piece.m_resources.Where(r => r.m_resItem != null)
                        .Select(r => $"{r.m_amount} {r.m_resItem.gameObject.name}")));

            if (!player.SetSelectedPiece(_piece))
                return Result.Fail("refused", $"can't select {_name}");
            return Result.Running;
        }

        protected override Result Tick()
        {
            var player = Senses.Player;
            // Aim and look are asked every tick, including while waiting for confirmation.
            Body.AimPlacement(_spot);
            // Not tilted: only the heading is turned toward the spot.
            Body.LookAt(_spot);

            if (_pressedAt < 0)
            {
                // Give the ghost a frame to land on the new aim before
                // reading it.
                if (_aimedFrames++ < 1) return Result.Running;

                var status = player.GetPlacementStatus();
                if (status != Player.PlacementStatus.Valid)
                    return Refused(status);

                // The grow-space check isn't part of PlacementStatus, so it's
                // asked here for plants only.
                GameObject ghost = GameApi.PlacementGhost(player);
                var plant = ghost != null ? ghost.GetComponent<Plant>() : null;
                if (plant != null && !GameApi.HaveGrowSpace(plant))
                    return Result.Fail("no_space", "too close to something that would stop it growing");

                // A press inside the game's place delay since its last tool use would not count,
                // so wait it out.
                if (Time.time - GameApi.LastToolUseTime(player) <= player.m_placeDelay)
                    return Result.Running;

                // Recorded before pressing, so any later change can only come from this press.
                _toolUseBefore = GameApi.LastToolUseTime(player);
                Body.Place();
                _pressedAt = Elapsed;
                return Result.Running;
            }

            // Did it go in? LastToolUseTime is the game's own record of a use,
            // so a confirmation here is the same thing the game just decided.
            if (GameApi.LastToolUseTime(player) != _toolUseBefore)
                return Result.Success;

            // After 0.6 s with no change, the current status chooses the message. Valid means the
            // spot was fine but nothing went in.
            if (Elapsed - _pressedAt > ConfirmSeconds)
            {
                var why = player.GetPlacementStatus();
                return why == Player.PlacementStatus.Valid
                    ? Result.Fail("refused", $"the game didn't place {_name}")
                    : Refused(why);
            }
            return Result.Running;
        }

        private static Result Refused(Player.PlacementStatus status)
        {
            switch (status)
            {
                case Player.PlacementStatus.NeedCultivated:
                    return Result.Fail("not_cultivated", "the ground isn't cultivated");
                case Player.PlacementStatus.NoneAvailable:
                    return Result.Fail("too_far", "no ground within reach at the spot");
                case Player.PlacementStatus.BuildZone:
                    return Result.Fail("no_build_zone", "the game forbids building here");
                case Player.PlacementStatus.PrivateZone:
                    return Result.Fail("no_build_zone", "someone's ward protects this area");
                case Player.PlacementStatus.MoreSpace:
                    return Result.Fail("no_space", "too close to another piece");
                default:
                    return Result.Fail("refused", $"placement refused: {status}");
            }
        }

        public override string ToString() => "place " + _name;
    }
}
