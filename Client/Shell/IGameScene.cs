using System.Threading.Tasks;

namespace Perimeter.Client.Shell
{
    /// <summary>
    /// The game scene as the shell flow drives it: entered when a room starts playing, left when
    /// the room returns to its lobby or ends.
    /// </summary>
    public interface IGameScene
    {
        /// <summary>The game is built and input is on.</summary>
        bool Ready { get; }

        /// <summary>The first frame of the game has everything in it, so the loading screen may go.</summary>
        bool Settled { get; }

        Task Enter(GameSession session, ShellFlow flow);

        /// <summary>Tears the game down; toShell loads the shell's scene back.</summary>
        void Exit(bool toShell);
    }
}
