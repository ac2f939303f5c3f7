// Stand-in for the game's Assembly-CSharp-firstpass (ES3 is filled by the files beside it).
