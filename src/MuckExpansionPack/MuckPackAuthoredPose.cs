/*
 * Stores a local position, Euler rotation and scale used as tuned offsets for held items. A pose
 * is applied to a Transform either by replacing its local values or by composing on top of them.
 * Lookup members return poses for first-person items by item name and for items held by remote
 * players, with null for any name that has no entry.
 */
using UnityEngine;

namespace MuckExpansionPack
{
    public sealed class MuckPackAuthoredPose
    {
        public Vector3 Position;
        public Vector3 Euler;
        public Vector3 Scale;

        public MuckPackAuthoredPose(Vector3 position, Vector3 euler, Vector3 scale)
        {
            Position = position;
            Euler = euler;
            Scale = scale;
        }

        /// <summary>
        /// Overwrites all three local values, discarding whatever the transform held.
        /// </summary>
        public void SetLocal(Transform target)
        {
            target.localPosition = Position;
            target.localRotation = Quaternion.Euler(Euler);
            target.localScale = Scale;
        }

        public void AppendTo(Transform target)
        {
            // The offset is scaled by the current local scale, then rotated by the current local
            // rotation, so it moves in the transform's own frame. For example, with scale (2,2,2)
            // and no rotation, a Position of (0.1,0,0) moves it by (0.2,0,0). Position must be
            // updated before rotation and scale change, since it reads their old values.
            target.localPosition += target.localRotation * Vector3.Scale(target.localScale, Position);
            target.localRotation *= Quaternion.Euler(Euler);
            // Scale is multiplied component by component rather than replaced.
            target.localScale = Vector3.Scale(target.localScale, Scale);
        }

        public static MuckPackAuthoredPose FirstPerson(string item)
        {
            // Item names are matched exactly and case-sensitively, so callers must handle the null
            // returned for any other name.
            switch (item)
            {
            case "Charizard's Arch Nemesis":
                return new MuckPackAuthoredPose(new Vector3(0.103f, 0.002f, -0.167f), new Vector3(0f, 0f, 271.3493f), Vector3.one);
            case "Captain Bolt":
                return new MuckPackAuthoredPose(new Vector3(0f, 0.174f, -0.234f), Vector3.zero, new Vector3(1f, 1.1397f, 1.0625f));
            case "Dark Torch":
                return new MuckPackAuthoredPose(new Vector3(0.008f, -0.127f, 0f), new Vector3(0f, 0f, 9.114771f), new Vector3(1.1804f, 1.470023f, 1.111f));
            case "Pink Pony Axe":
                return new MuckPackAuthoredPose(Vector3.zero, new Vector3(0f, 0f, -190.3f), Vector3.one);
            case "Pop's Pick":
                return new MuckPackAuthoredPose(Vector3.zero, new Vector3(-0.45f, 10.83f, -4.41f), Vector3.one);
            default:
                return null;
            }
        }

        /// <summary>
        /// Each of these properties builds a new pose on every read, so changing the public fields
        /// of one result never affects later reads.
        /// </summary>
        public static MuckPackAuthoredPose RemoteShield { get { return new MuckPackAuthoredPose(new Vector3(0.314f, -0.219f, -0.018f), new Vector3(60.68983f, 0f, 0f), Vector3.one); } }
        public static MuckPackAuthoredPose RemoteTorch { get { return new MuckPackAuthoredPose(new Vector3(0.055f, -0.073f, 0.25f), new Vector3(68.53529f, 0f, 0f), new Vector3(1.0318f, 1.1559f, 1.1353f)); } }
        public static MuckPackAuthoredPose RemoteLeftDagger { get { return new MuckPackAuthoredPose(new Vector3(-0.113f, -0.166f, 0.072f), new Vector3(74.20866f, 0f, 0f), Vector3.one); } }
        public static MuckPackAuthoredPose RemoteRightDagger { get { return new MuckPackAuthoredPose(new Vector3(-0.004f, -0.001f, -0.15f), new Vector3(7.852482f, 74.95391f, 88.44948f), Vector3.one); } }
        public static MuckPackAuthoredPose RemoteHammer { get { return new MuckPackAuthoredPose(new Vector3(-0.14f, -0.17f, 0.75f), new Vector3(5.454155f, 271.8199f, 288.4841f), new Vector3(1f, 1.427f, 1.1798f)); } }
        public static MuckPackAuthoredPose RemoteCharizard { get { return new MuckPackAuthoredPose(new Vector3(0.05f, -0.03f, -0.23f), new Vector3(0f, 356.3597f, 0f), new Vector3(1.378855f, 1.0437f, 1.458143f)); } }

        public static MuckPackAuthoredPose RemoteTool(string item)
        {
            switch (item)
            {
            case "Pink Pony Axe":
                return new MuckPackAuthoredPose(new Vector3(0.09f, 0f, 0.27f), new Vector3(0f, 0f, -179.4f), Vector3.one);
            case "Pop's Pick":
                return new MuckPackAuthoredPose(new Vector3(0.06f, 0f, 0.27f), Vector3.zero, Vector3.one);
            default:
                return null;
            }
        }
    }
}
