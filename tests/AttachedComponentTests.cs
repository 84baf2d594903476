/*
 * Covers three standalone pieces that need no match session: the CustomGravity component, the
 * TestCollider component and MultiKeyDictionary. Each physics test begins with Engine.Reset so
 * that objects from an earlier test do not collide or fall with it. Engine.Step runs one physics
 * step. Console output is redirected to a StringWriter, so the collider test can read the lines it
 * logged.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class AttachedComponentTests
{
    [Fact]
    public void CustomGravityTurnsUnityGravityOffAndAcceleratesEachPhysicsStep()
    {
        Engine.Reset();
        var gravity = new GameObject("Body").AddComponent<CustomGravity>();
        gravity.gravityScale = 2;
        var body = gravity.GetComponent<Rigidbody>();
        Assert.False(body.useGravity);

        for (int i = 0; i < 10; i++) Engine.Step();

        // Speed grows linearly with the step count, so gravity is applied as a constant
        // acceleration each step. Ten steps at scale 2 give 20 × fixedDeltaTime × globalGravity.
        Assert.Equal(CustomGravity.globalGravity * 2 * 10 * Time.fixedDeltaTime, body.velocity.y, 0.0001);
        // The object starts at the origin, so a negative y means it has moved down, not just
        // gained speed.
        Assert.True(gravity.transform.position.y < 0);
    }

    [Fact]
    public void TestColliderLogsALineWhenAnotherColliderEntersAndWhenItLeaves()
    {
        Engine.Reset();
        var log = new StringWriter();
        Console.SetOut(log);
        var area = new GameObject("Area");
        area.AddComponent<SphereCollider>();
        area.AddComponent<TestCollider>();
        var visitor = new GameObject("Visitor");
        visitor.AddComponent<SphereCollider>();
        visitor.transform.position = new Vector3(5, 0, 0);
        Engine.Step();
        // Default sphere colliders five units apart do not touch, so nothing is logged.
        Assert.Equal("", log.ToString());

        visitor.transform.position = new Vector3(0.5f, 0, 0);
        Engine.Step();
        // Two steps in contact still give a single line, so staying inside logs nothing.
        Engine.Step();
        visitor.transform.position = new Vector3(5, 0, 0);
        Engine.Step();

        Assert.Equal(new[]
        {
            "Visitor (UnityEngine.GameObject) enter Area (UnityEngine.GameObject)",
            "Visitor (UnityEngine.GameObject) exit Area (UnityEngine.GameObject)",
        }, log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void MultiKeyDictionaryMakesAnAbsentFirstKeyAndFindsBothKeys()
    {
        var dictionary = new MultiKeyDictionary<string, int, string>();
        Assert.False(dictionary.ContainsKey("player", 1));

        // Indexing an absent first key creates and stores an empty inner dictionary. The first key
        // then exists while the pair is still absent.
        Assert.Empty(dictionary["player"]);
        Assert.True(dictionary.ContainsKey("player"));
        Assert.False(dictionary.ContainsKey("player", 1));

        dictionary["player"][1] = "recharging";
        Assert.True(dictionary.ContainsKey("player", 1));
    }
}
