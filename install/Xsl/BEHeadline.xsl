<?xml version="1.0" encoding="utf-8"?>
<!-- BERecord -> the DerivedBEHeadline of one of its events (eventIndex, from 1) for one location
     (bLocCd), as the headline job reads it. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:param name="eOfficeId"/><xsl:param name="ePhenom"/><xsl:param name="eSgnfcnc"/><xsl:param name="eETN"/>
  <xsl:param name="bLocCd"/><xsl:param name="eventIndex"/><xsl:param name="type"/>
  <xsl:template match="/*">
    <DerivedBEHeadline derivedKey="{$bLocCd}_{$eOfficeId}_{$ePhenom}_{$eSgnfcnc}_{$eETN}" type="{$type}">
      <BEHdr>
        <xsl:copy-of select="BEHdr/procTm"/>
        <xsl:copy-of select="BEHdr/bEvent[position() = $eventIndex]"/>
      </BEHdr>
      <vocalSeq><entry code="{BEHdr/bEvent[position() = $eventIndex]/bHdln/bVocHdlnCd}"/></vocalSeq>
    </DerivedBEHeadline>
  </xsl:template>
</xsl:stylesheet>
