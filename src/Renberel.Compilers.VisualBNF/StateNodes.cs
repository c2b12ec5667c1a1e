/*
 * Holds the state graphs the scanner is built from: NFA states linked by character or epsilon
 * transitions, and DFA states that each stand for a set of NFA states. An NFA state is typed as
 * normal, start or stop, and can carry the Terminal it recognises. A DFA state is either normal or
 * stop, and records its stopping terminal or terminals. Both AddTransition forms only append, so
 * neither checks for duplicates.
 */
using System;
using System.Collections.Generic;

namespace Renberel.Compilers.VisualBNF
{
    /// <summary>
    /// A state of the scanner's NFA. A transition without a character is an epsilon edge.
    /// </summary>
    public class NFAStateNode
    {
        public enum StateTypeEnum
        {
            Normal,
            Start,
            Stop
        }
        public StateTypeEnum StateType;
        public Terminal Terminal;
        public bool Marked;
        public List<NFAStateTransition> Transitions = new List<NFAStateTransition>();

        public NFAStateNode()
        {
            this.StateType = StateTypeEnum.Normal;
        }

        public NFAStateNode(StateTypeEnum stateType)
        {
            this.StateType = stateType;
        }

        /// <summary>
        /// Leaves Character at its default '\0', so readers must test IsEpsilon before Character,
        /// because '\0' is otherwise a valid character.
        /// </summary>
        public void AddTransition(NFAStateNode destinationNode)
        {
            NFAStateTransition transition = new NFAStateTransition();
            transition.IsEpsilon = true;
            transition.DestinationNode = destinationNode;
            Transitions.Add(transition);
        }

        /// <summary>
        /// Several transitions on the same character to different nodes are accepted, as an NFA
        /// allows.
        /// </summary>
        public void AddTransition(char character, NFAStateNode destinationNode)
        {
            NFAStateTransition transition = new NFAStateTransition();
            transition.Character = character;
            transition.DestinationNode = destinationNode;
            Transitions.Add(transition);
        }
    }

    public class NFAStateTransition
    {
        public bool IsEpsilon;
        public char Character;
        public NFAStateNode DestinationNode;
    }

    /// <summary>
    /// A state of the scanner's DFA: the set of NFA states it stands for. Id is its index in
    /// Semantics.DFAStateNodes.
    /// </summary>
    public class DFAStateNode
    {
        public enum StateType
        {
            Normal,
            Stop
        }
        public int Id;
        public List<NFAStateNode> NFAStateNodes;
        public StateType State = StateType.Normal;
        public Terminal StopTerminal;
        public List<Terminal> StopTerminals = new List<Terminal>();
        public List<DFAStateTransition> Transitions = new List<DFAStateTransition>();

        public DFAStateNode(int id, List<NFAStateNode> nfaStateNodes)
        {
            this.Id = id;
            this.NFAStateNodes = nfaStateNodes;
        }

        /// <summary>
        /// The DFA stays deterministic only if callers add each character at most once per node,
        /// because nothing here rejects a second one.
        /// </summary>
        public void AddTransition(char character, DFAStateNode destinationNode)
        {
            DFAStateTransition transition = new DFAStateTransition();
            transition.Character = character;
            transition.DestinationNode = destinationNode;
            Transitions.Add(transition);
        }
    }

    public class DFAStateTransition
    {
        public char Character;
        public DFAStateNode DestinationNode;
    }
}
