/*
 * Wraps an attestation result with a development flag and derives a coarse status and an
 * operator-facing message from them. Status turns every failure into Unverified and splits success
 * into Verified or Development. Message and the static Describe map each result, or group of
 * results, to a fixed text.
 */
namespace Zenvatix.Matter.Core.Commissioning.DeviceAttestation
{

	/// <summary>
	/// Outcome of device attestation, optionally badged as development.
	/// </summary>
	public sealed class AttestationVerdict
	{
		private readonly AttestationResult result;
		private readonly bool isDevelopment;

		/// <summary>
		/// The development flag defaults to false, so a verdict built from a result alone is
		/// treated as a non-development one.
		/// </summary>
		public AttestationVerdict(AttestationResult result, bool isDevelopment = false)
		{
			this.result = result;
			this.isDevelopment = isDevelopment;
		}


		public AttestationResult Result
		{
			get { return result; }
		}


		public bool IsDevelopment
		{
			get { return isDevelopment; }
		}


		public DeviceAttestationStatus Status
		{
			get
			{
				// A failure outranks the flag: a failed result with isDevelopment true still
				// reports Unverified. Only Success is split by the flag into Development or
				// Verified.
				if (Result != AttestationResult.Success)
					return DeviceAttestationStatus.Unverified;
				return IsDevelopment ? DeviceAttestationStatus.Development : DeviceAttestationStatus.Verified;
			}
		}


		public string Message
		{
			get
			{
				// Every Success yields an empty string: with the flag set it returns here, and
				// without the flag Describe(Success) also returns empty. For a failure the flag
				// has no effect on the text.
				if (Result == AttestationResult.Success && IsDevelopment)
					return System.String.Empty;
				return Describe(Result);
			}
		}

		/// <summary>
		/// Several results share one text: the three format-invalid results, the three vendor or
		/// product ID mismatches, the three malformed-elements or malformed-declaration results and
		/// the two declaration ID mismatches each map to a single message. Any value not named here
		/// falls through to the default text.
		/// </summary>
		public static string Describe(AttestationResult result)
		{
			switch (result)
			{
				// Success maps to an empty string, which Message returns for every successful
				// verdict.
				case AttestationResult.Success:
					return System.String.Empty;
				case AttestationResult.NoTrustStore:
					// StringDecoder.Decode produces each message text on every call and the result
					// is not stored, so each read of Message decodes again.
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal449264sssp94os5rttq681o777323rp46424q8rs56455p36s51rn33p4356sn0p2so");
				case AttestationResult.PaiFormatInvalid:
				case AttestationResult.DacFormatInvalid:
				case AttestationResult.PaaFormatInvalid:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal449265w44t4o5604sq3r2855o764so52686nq1rn900q8np48s0n47491o9r4nr070801s96p571p3t");
				case AttestationResult.PaiVendorIdMismatch:
				case AttestationResult.DacVendorIdMismatch:
				case AttestationResult.DacProductIdMismatch:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal44926591o6oq9n9rq8744q82p9q2n95337r404nsrtp0o2o402o1nt6523n848q59rp7t70sqp742s0o5o");
				case AttestationResult.AttestationSignatureInvalid:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal449265173so13r42355p4036r70sp67p4p0n18q0pt1q444nq9o1minlk837767663766p2056773rr9s45t");
				case AttestationResult.PaaNotFound:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal44926588lp480qp168s627o0222141nt1n5q10rood152869so226r1q8r11so583522n3n21s9rp7491s405336mlq");
				case AttestationResult.DacExpired:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal44926561po501482229r741pp841qqqq4ss26rq14150r1050n8324q6onso6qu3rt9pp16326r8r9mjsq");
				case AttestationResult.CertificateChainInvalid:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal44926511552so42n45sr3561o5rr23592356422q96682o161nqot0402s1q7u108089s48p8n0n65p2421n7qooos50s9242772651p6np29r2t56237v630r");
				case AttestationResult.AttestationElementsMalformed:
				case AttestationResult.CertificationDeclarationMalformed:
				case AttestationResult.CertificationDeclarationInvalidFormat:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal44926521108rp0q599744p5373t50t6s1qn0531sqr795429188026r2o0030649815s859qt889220p1647qlttmkm836351377576s8sq0pq592451s54372psr1u77621");
				case AttestationResult.AttestationNonceMismatch:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal449265084s76q02072840p0s4790r625or438422p25666401sqp066777s432q06244549lq9p4177q7nq56592ns734353377896m3483162922np8sqsq9sq99381s3nt885s5604o452p141m6260r74257r2mq56253552pp17865p161tq77p65n344p9420o1860170142w8ps011850rr11666sp0589p3rn39874v74ru1o");
				case AttestationResult.CertificationDeclarationNoKey:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal449265149r5s06pn3t9976923ps0n1utq8qj92782p27831n419103090rso7qop13314790920uq2348r6srpqsp351q2rv914971313399227qsp4979550lk28857429v6pn18329771p2370455245oq7536678488p1101189704rp03822s2sp2673921");
				case AttestationResult.CertificationDeclarationSignatureInvalid:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal449265149r5s06pn3t9976923ps0n1utq8qj92782p27831n419103090rso7qop133147910427p9o08555o017r4p5qrts61919r51s7q569332554r481q3013p45umvmjvq2596212qp2q42sn4onp97o773p733r9os5o8r688qs77s3n745293lpkk7334181o931631q129r48752843684r20rq143120om0q42877r391nr89un084s78n2u");
				case AttestationResult.CertificationDeclarationVendorIdMismatch:
				case AttestationResult.CertificationDeclarationProductIdMismatch:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal4492651682t683270q478928t0tsn91s21q90889467r60600rp8o117r5t5572o272op971ss88865t1957148q2r6542q0s112m12pmmpq537257v52q09218n3o85832298716450s52w4s1rr33856149nost6i993158q56oprp91n231r982333959081nvk730v749s3q672s42776035p122771750sn1");
				case AttestationResult.CertificationDeclarationPaaNotAuthorised:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal44926521t8345s3n9175r74rtn14110p32103026spq5p6tr02054n13180sr114p78q1032422n6332qooq396452224242r833q2q118s02p96879050n5181p73s376657871315300162891501sm3o10n3q375r6s71258465r624076533pp41976p831s67566orpp9qq84282335n27p22r64p0rt757976751");
				default:
					return global::StringDecoder.Decode("38mee1p4n4efe34v08opklal44926516r313p645376541s25664s26291p230p1n8471r5r2156909955n587s9s79u265166487750sout4936p005888309p05p88942225p634u87862838lk853537n8616ssmmosqr7p2q474r7m7t8nt39p27242172ortn90qp058sqq30757685nm0s516441732430q55525tn55472p3547912861p121tmq");
			}
		}
	}
}
