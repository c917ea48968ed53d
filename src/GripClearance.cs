/*
 * Pushes a moving point out of a body modeled as slices along the head's local x axis, each slice
 * an ellipse in local y and z. Push calls Deepest up to twice, each time shifting both ends of the
 * segment by the push found so far. Deepest samples the segment in head space and finds the sample
 * that sits deepest inside its slice's ellipse, widened by Margin. It returns the move that puts
 * that sample on the ellipse boundary, rotated back by the head's rotation.
 */
using UnityEngine;

namespace BodyReplacer;

// Keeps a held weapon's path outside an elliptical cross-section model of the body.
internal static class GripClearance
{
    /// <summary>
    /// One body profile. Slice i covers local x from X0 + i*Step up to X0 + (i+1)*Step. Cy, Cz give
    /// the ellipse centre and Ry, Rz its radii. Deepest bounds the index only by Cy.Length, so the
    /// other three arrays must be at least as long.
    /// </summary>
    internal sealed class Shape
    {
        internal readonly float X0;
        internal readonly float[] Cy, Ry, Cz, Rz;

        internal Shape(float x0, float[] cy, float[] ry, float[] cz, float[] rz)
        {
            // The arrays are stored as passed, not copied.
            X0 = x0; Cy = cy; Ry = ry; Cz = cz; Rz = rz;
        }
    }

    private static readonly Shape Her = new(-0.160f,
        new[] { -.011f, -.011f, -.012f, -.012f, -.012f, -.012f, -.016f, -.026f, -.033f, -.023f, -.010f, .000f, .040f, .056f },
        new[] {  .020f,  .057f,  .080f,  .086f,  .088f,  .088f,  .084f,  .087f,  .078f,  .079f,  .080f,  .083f,  .059f,  .064f },
        new[] { -.001f,  .000f,  .000f,  .000f,  .000f,  .000f,  .000f,  .000f,  .000f,  .000f, -.004f, -.012f, -.018f, -.020f },
        new[] {  .034f,  .058f,  .069f,  .072f,  .073f,  .083f,  .085f,  .082f,  .073f,  .055f,  .047f,  .047f,  .062f,  .070f });
    /// <summary>
    /// Fifteen slices starting at -0.180 end at -0.180 + 15*0.02 = 0.12, the same far edge as Her's
    /// fourteen slices from -0.160.
    /// </summary>
    private static readonly Shape His = new(-0.180f,
        new[] {  .014f,  .006f,  .012f,  .007f,  .006f,  .004f, -.002f, -.012f, -.017f, -.013f, -.009f,  .003f,  .037f,  .063f,  .059f },
        new[] {  .029f,  .057f,  .078f,  .089f,  .093f,  .096f,  .098f,  .103f,  .098f,  .087f,  .087f,  .092f,  .088f,  .091f,  .084f },
        new[] {  .000f,  .000f,  .000f,  .000f,  .000f,  .000f,  .000f,  .000f,  .000f, -.001f, -.003f, -.010f, -.029f, -.020f, -.013f },
        new[] {  .027f,  .059f,  .072f,  .076f,  .080f,  .079f,  .092f,  .092f,  .086f,  .073f,  .062f,  .060f,  .083f,  .100f,  .097f });

    private const float Step = 0.02f;
    /// <summary>
    /// Added to both radii of every slice, so the clearance ellipse is 0.04 wider on each axis than
    /// the stored one.
    /// </summary>
    private const float Margin = 0.04f;
    /// <summary>
    /// Deepest tests Samples + 1 points, from both ends inclusive.
    /// </summary>
    private const int Samples = 16;
    internal const float GripEnd = 0.12f;

    internal static Shape For(bool male) => male ? His : Her;

    /// <summary>
    /// False for a null grip and for the Shield and Crossbow classes.
    /// </summary>
    internal static bool Applies(GripData.Grip grip) => grip != null && grip.Class is not ("Shield" or "Crossbow");

    // Local motion from a weapon point's current position to its target.
    internal static Vector3 Push(Transform head, Shape shape, Vector3 from, Vector3 to)
    {
        Vector3 push = Vector3.zero;
        // A second pass is needed because pushing clear of one slice can leave another sample
        // inside a different slice. The loop stops early once a pass finds no sample inside.
        for (int i = 0; i < 2; i++)
        {
            Vector3 step = Deepest(head, shape, from + push, to + push);
            if (step == Vector3.zero)
                break;
            push += step;
        }
        return push;
    }

    private static Vector3 Deepest(Transform head, Shape shape, Vector3 from, Vector3 to)
    {
        Quaternion inverse = Quaternion.Inverse(head.rotation);
        Vector3 origin = head.position;
        Vector3 push = Vector3.zero;
        float best = 0f;
        for (int s = 0; s <= Samples; s++)
        {
            // Only the head's position and rotation are removed here; its scale is not.
            Vector3 point = inverse * (Vector3.Lerp(from, to, s / (float)Samples) - origin);
            // Example with Her: x = -0.15 gives (-0.15 + 0.16) / 0.02 = 0.5, so slice 0. Points in
            // front of or behind the profile are skipped.
            int slice = Mathf.FloorToInt((point.x - shape.X0) / Step);
            if (slice < 0 || slice >= shape.Cy.Length)
                continue;
            float ry = shape.Ry[slice] + Margin, rz = shape.Rz[slice] + Margin;
            float dy = point.y - shape.Cy[slice], dz = point.z - shape.Cz[slice];
            // This is the normalised ellipse distance, which is below 1 inside the widened
            // ellipse. For example, dy = 0.5*ry and dz = 0 give a depth of 0.5.
            float depth = Mathf.Sqrt(dy * dy / (ry * ry) + dz * dz / (rz * rz));
            if (depth >= 1f)
                continue;
            // Scaling (dy, dz) by 1/depth puts it on the boundary, so the move is (dy,
            // dz)*(1/depth - 1). At depth 0.5 this is (dy, dz) itself. Close to the centre the
            // direction is unreliable, so the point moves a full rz along z on the side of dz. The
            // move never has an x component.
            Vector3 exit = depth > 0.05f
                ? new Vector3(0f, dy, dz) * (1f / depth - 1f)
                : new Vector3(0f, 0f, dz < 0f ? -rz : rz);
            float outside = exit.magnitude;
            if (outside > best)
            {
                best = outside;
                push = exit;
            }
        }
        return head.rotation * push;
    }
}
