using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace GallaLia.Tests
{
    public class LevelTests : IDisposable
    {
        readonly string _data = Game.NewDataFolder();
        public void Dispose() => Game.Stop(_data);

        [Fact]
        public void LoadALevel()
        {
            Game.Start(_data);
            Level.Register();
            Level.Load();
            Assert.Equal(Level.SpawnPosition, Level.Player.transform.position);
        }
    }
}
