/*
 * Checks presentation rules without a scene: how stacked bullet-hole decals choose an offset, how
 * a decal's opacity follows its remaining time, when a decal outlives its surface, and how a latch
 * arms message registration once per messaging instance.
 */
using MelvoDex;
using MelvoDex.Weapons;
using Xunit;

namespace BetterArmory.Tests
{
    public class PresentationRulesTests
    {
        [Fact]
        public void StackedDecalsFanOutWithinTheirCapAndWrap()
        {
            // Slot indices wrap: slot StackedSlotCount returns to the minimum offset, and slot -1
            // lands on the maximum.
            Assert.Equal(BulletHoleDecalModel.StackedMinOffset, BulletHoleDecalModel.OffsetForStackSlot(0));
            Assert.Equal(BulletHoleDecalModel.StackedMinOffset, BulletHoleDecalModel.OffsetForStackSlot(BulletHoleDecalModel.StackedSlotCount));
            Assert.Equal(BulletHoleDecalModel.StackedMaxOffset, BulletHoleDecalModel.OffsetForStackSlot(-1), 5);
            Assert.True(BulletHoleDecalModel.OffsetForStackSlot(18) <= BulletHoleDecalModel.StackedMaxOffset);
        }

        [Fact]
        public void DecalFadesOverItsLastWindowAndGoesWithItsSurface()
        {
            // Opacity is remaining time over the fade window, capped at 1: 0.5 s of a 2 s window
            // gives 0.25; with no window, any time left keeps it fully opaque.
            Assert.Equal(1f, BulletHoleDecalModel.OpacityForRemaining(5f, 2f));
            Assert.Equal(0.25f, BulletHoleDecalModel.OpacityForRemaining(0.5f, 2f));
            Assert.Equal(0f, BulletHoleDecalModel.OpacityForRemaining(0f, 0f));
            Assert.Equal(1f, BulletHoleDecalModel.OpacityForRemaining(0.1f, 0f));
            Assert.True(BulletHoleDecalModel.OutlivedSurface(true, false, true, true));
            Assert.True(BulletHoleDecalModel.OutlivedSurface(false, true, true, false));
            Assert.False(BulletHoleDecalModel.OutlivedSurface(false, false, false, true));
        }

        [Fact]
        public void MessageHandlersRegisterOncePerMessagingInstance()
        {
            // TryArm succeeds once per instance, here after a call with true that returns false; a
            // new instance arms again, and Disarm lets the first arm once more.
            var latch = new NamedMessageLatch();
            var first = new object();
            Assert.False(latch.TryArm(first, true));
            Assert.True(latch.TryArm(first, false));
            Assert.False(latch.TryArm(first, false));
            Assert.True(latch.TryArm(new object(), false));
            latch.Disarm();
            Assert.True(latch.TryArm(first, false));
        }
    }
}
