using UnityEngine;

namespace BodyReplacer
{
    // The two-bone arm solve: the hand is brought to the wrist goal where the arm can reach it,
    // and otherwise as far along its own shoulder-to-wrist line as the arm allows.
    internal static class GripArmSolver
    {
        // Rotates the two bones so the hand stands at the goal, the elbow to one side of the shoulder to wrist line.
        internal static void Solve(Transform upper, Transform lower, Transform hand, Vector3 goal, Quaternion rotation)
        {
            Vector3 eu = upper.position, el = lower.position;
            float ourUpper = Vector3.Distance(eu, el), ourFore = Vector3.Distance(el, hand.position);
            Vector3 wrist = goal - eu;
            // Bones shorter than 0.0001 or a goal on the shoulder give no line to bend along, so
            // the pose is left as it is.
            if (ourUpper < 0.0001f || ourFore < 0.0001f || wrist.sqrMagnitude < 1e-10f) return;

            // Keeping reach just inside what the two bones can span keeps the elbow triangle
            // solvable; bones of 0.3 and 0.25 clamp reach to 0.0501..0.5499.
            float reach = Mathf.Clamp(wrist.magnitude, Mathf.Abs(ourUpper - ourFore) + 0.0001f, ourUpper + ourFore - 0.0001f);
            Vector3 direction = wrist.normalized;

            // The current elbow's offset keeps the bend on its present side; a straight arm falls
            // back to the upper bone's up, then its right.
            Vector3 pole = Vector3.ProjectOnPlane(el - eu, direction);
            if (pole.sqrMagnitude < 1e-8f) pole = Vector3.ProjectOnPlane(upper.up, direction);
            if (pole.sqrMagnitude < 1e-8f) pole = Vector3.ProjectOnPlane(upper.right, direction);
            pole.Normalize();

            Bend(upper, lower, hand, ourUpper, ourFore, direction, reach, pole);
            hand.rotation = rotation;
        }

        // The same bend, handed the direction the elbow should lean toward.
        internal static void Bend(Transform upper, Transform lower, Transform hand, float upperLength, float lowerLength, Vector3 direction, float reach, Vector3 pole)
        {
            Vector3 eu = upper.position;
            // Distance from the shoulder to the elbow's foot on the line; bones 0.3 and 0.25 at
            // reach 0.4 give 0.2344 along and 0.1873 out.
            float along = (upperLength * upperLength - lowerLength * lowerLength + reach * reach) / (2 * reach);
            Vector3 elbow = eu + direction * along + pole * Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - along * along));

            upper.rotation = Quaternion.FromToRotation(lower.position - eu, elbow - eu) * upper.rotation;
            // This reads the lower and hand positions after the upper turn, so the upper bone must
            // be rotated first.
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, eu + direction * reach - lower.position) * lower.rotation;
        }
    }
}
