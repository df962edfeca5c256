/*
 * Tests two rules of the app: failed API calls surface as ApiException values whose status, code
 * and message a child can be shown, and rig skinning moves each vertex with its bone and each bone
 * with its parent. Failure starts an async call, pumps engine frames until the task ends, and
 * hands back the exception it faulted with.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace AlsaTor.Tests
{
    public class RuleTests : Scene
    {
        /// <summary>
        /// The task is left to finish under Until's frame loop rather than awaited. A task that
        /// succeeds has a null Exception, so the IsType check fails the test instead of returning.
        /// </summary>
        ApiException Failure(Func<Task> call)
        {
            var t = call();
            Until(() => t.IsCompleted);
            return Assert.IsType<ApiException>(t.Exception?.InnerException);
        }

        [Fact]
        public void ApiFailuresBecomeMessagesForChildren()
        {
            // The expected text is read from the service for the upper-case code, so the message
            // must be the server's own error text passed through unchanged.
            var e = Failure(() => Api.Room("zzzzzz"));
            Assert.Equal(404, e.Status);
            Assert.Equal("not_found", e.Code);
            Assert.Equal((string)Http("GET", "/api/rooms/ZZZZZZ")["error"], e.Message);

            // An unknown path gets the fixed fallback text carrying the status, and Code stays
            // null.
            e = Failure(() => Api.Get<object>("/api/nothing-here"));
            Assert.Equal("Terjadi kesalahan (404).", e.Message);
            Assert.Null(e.Code);

            // Override holds for every later call in this test, so Room goes to an address where
            // the connection is expected to fail rather than an HTTP error.
            Api.Override = "http://127.0.0.1:9";
            e = Failure(() => Api.Room("ABC123"));
            Assert.True(e.IsNetwork);
            Assert.Equal("Tidak bisa terhubung ke server. Periksa koneksi internet.", e.Message);
        }

        [Fact]
        public void SkinningTurnsEachVertexWithItsBoneAndTheBoneWithItsParent()
        {
            // Two vertices at pixel (0,50) and (100,50) in a 100×100 rig. Going by the asserts
            // below, vertex 0 follows only root and vertex 1 follows tail1.
            var rig = new RigData
            {
                kind = "spine", width = 100, height = 100, ground = 100, bounds = new RigBounds { w = 100, h = 100 },
                vertices = new[] { 0f, 50f, 100f, 50f }, triangles = new int[0],
            };
            rig.bones.Add(new RigBone { name = "root", parent = -1, head = new[] { 50f, 50f }, tail = new[] { 0f, 50f } });
            rig.bones.Add(new RigBone { name = "tail1", parent = 0, head = new[] { 50f, 50f }, tail = new[] { 100f, 50f } });
            rig.weights.Add(new[] { 0f, 1f });
            rig.weights.Add(new[] { 1f, 1f });
            var go = new GameObject("rig", typeof(MeshFilter), typeof(MeshRenderer));
            var mesh = go.AddComponent<RigMesh>();
            mesh.Build(rig, new Texture2D(2, 2), 1, false);
            Vector3[] Skin() => go.GetComponent<MeshFilter>().sharedMesh.vertices;
            // Rest pose: x = (0 − 50) / 100 = −0.5 and (100 − 50) / 100 = 0.5, and y = 50 lands on
            // 0.
            Assert.Equal(new[] { new Vector3(-0.5f, 0), new Vector3(0.5f, 0) }, Skin());

            // A quarter turn of tail1 about its head (50,50) takes vertex 1 from (0.5,0) to
            // (0,−0.5), so a positive angle turns clockwise in mesh space. Vertex 0 stays put.
            mesh.Pose.angles[1] = Mathf.PI / 2;
            mesh.Apply();
            Assert.Equal(new[] { new Vector3(-0.5f, 0), new Vector3(0, -0.5f) }, Skin());

            // tail1 keeps its own π/2 and inherits root's π/2, so vertex 1 turns π in total to
            // (−0.5,0). Vertex 0 turns only with root to (0,0.5).
            mesh.Pose.angles[0] = Mathf.PI / 2;
            mesh.Apply();
            Assert.Equal(new[] { new Vector3(0, 0.5f), new Vector3(-0.5f, 0) }, Skin());
        }
    }
}
